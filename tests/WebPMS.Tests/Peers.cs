/*
 * Runs two minimal loopback servers that tests open in a using-block and inspect afterwards. Each
 * constructor starts its listener and then serves connections one at a time on a background
 * thread, appending what arrives to a public list under a lock on that list. Dispose closes the
 * listener, which makes the blocking accept throw, and the empty catch then ends the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WebPMS.Tests
{
    /// <summary>An HTTP peer on 127.0.0.1: /fail answers 500 "FAIL", any other path 200 "ACCEPTED {method} {body}".</summary>
    public sealed class HttpPeer : IDisposable
    {
        /// <summary>
        /// The port is fixed, so only one HttpPeer can be listening at a time.
        /// </summary>
        public const string Url = "http://127.0.0.1:18080/";
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// One record per request: method, path with query, content type, X-Key header and body,
        /// joined by single spaces, so a missing part leaves two spaces in a row.
        /// </summary>
        public readonly List<string> Requests = new List<string>();

        public HttpPeer()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        // The whole body is read before replying so that it can be recorded and
                        // echoed.
                        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        lock (Requests) Requests.Add(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " " + context.Request.ContentType + " " + context.Request.Headers["X-Key"] + " " + body);
                        // Only the exact path /fail fails, and its query string is ignored.
                        bool fail = context.Request.Url.AbsolutePath == "/fail";
                        context.Response.StatusCode = fail ? 500 : 200;
                        // Every reply, failed or not, carries X-Peer: yes.
                        context.Response.Headers["X-Peer"] = "yes";
                        byte[] reply = Encoding.UTF8.GetBytes(fail ? "FAIL" : "ACCEPTED " + context.Request.HttpMethod + " " + body);
                        context.Response.OutputStream.Write(reply, 0, reply.Length);
                        // Closing the response sends it and frees the loop for the next
                        // GetContext.
                        context.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContext throw, which ends the serving
            // thread.
            listener.Close();
        }
    }

    /// <summary>An SMTP listener on 127.0.0.1 that keeps each message's recipients and data.</summary>
    public sealed class SmtpPeer : IDisposable
    {
        private readonly TcpListener listener;
        public readonly List<string> Messages = new List<string>();

        public SmtpPeer(int port)
        {
            // Bound to the loopback address on the port given, e.g. 25 or 2525.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            var reader = new StreamReader(client.GetStream());
                            // SMTP lines end in CRLF, and AutoFlush sends each reply at once so
                            // the client never waits on a buffered answer.
                            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                            var message = new StringBuilder();
                            // The greeting comes first, before any command is read.
                            writer.WriteLine("220 localhost");
                            for (string line; (line = reader.ReadLine()) != null;)
                            {
                                // Upper-casing makes the verb matching case-insensitive.
                                string verb = line.ToUpper();
                                if (verb.StartsWith("DATA"))
                                {
                                    writer.WriteLine("354 go on");
                                    // Reads message lines until the lone "." that ends DATA, or
                                    // until the connection closes.
                                    for (string data; (data = reader.ReadLine()) != "." && data != null;) message.AppendLine(data);
                                    // One entry per DATA: the RCPT lines collected so far,
                                    // followed by the message text.
                                    lock (Messages) Messages.Add(message.ToString());
                                    writer.WriteLine("250 queued");
                                }
                                else if (verb.StartsWith("QUIT")) { writer.WriteLine("221 bye"); break; }
                                else
                                {
                                    // Other commands such as HELO or MAIL get a plain 250, and
                                    // only RCPT lines are kept.
                                    if (verb.StartsWith("RCPT")) message.AppendLine(line);
                                    writer.WriteLine("250 ok");
                                }
                            }
                        }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Stopping the listener makes AcceptTcpClient throw, which ends the thread.
            listener.Stop();
        }
    }
}
