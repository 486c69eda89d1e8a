/*
 * Checks the calls that send data out of the process by catching what arrives at local endpoints.
 * Audit text is read back off private MSMQ queues, HTTP and SMS or WAP push requests land on
 * HttpPeer, mail lands on SmtpPeer, and SNMP traps land on a UDP socket bound to port 162. Each
 * test compares the exact text that arrived, so a change to a query template, header or encoding
 * shows up here. Failure paths are driven by a port with no listener, a malformed URL, an emptied
 * setting or a workspace without settings, and each wrapper's fallback value is pinned. The
 * compression test instead reads the filter and headers left on the response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Messaging;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using WebPMS.Classes;
using WebPMS.Config;
using Xunit;

namespace WebPMS.Tests
{
    /// <summary>Calls that leave the process: audit queue, HTTP, push, mail, traps; and compression.</summary>
    public class OutgoingTests
    {
        /// <summary>
        /// HttpPeer listens on 18080 and nothing is expected on 18081, so calls made here take the
        /// connection-failure path.
        /// </summary>
        private const string NoServer = "http://127.0.0.1:18081/";
        /// <summary>
        /// The same trap code is passed on every HTTP and push call.
        /// </summary>
        private const eTrapHttp Trap = eTrapHttp.HTTP_TEXTPUSH_FAILED;

        /// <summary>
        /// Takes one message from a private MSMQ queue as an XML-serialized string; Receive throws
        /// if none arrives within 10 seconds, so a missing message fails the test instead of
        /// hanging it.
        /// </summary>
        private static string Receive(string queue)
        {
            using (var messageQueue = new MessageQueue(queue) { Formatter = new XmlMessageFormatter(new[] { typeof(string) }) })
                return (string)messageQueue.Receive(TimeSpan.FromSeconds(10)).Body;
        }

        [Fact]
        public void AuditLogsPutTheFilledQueryOnTheQueue()
        {
            // The query string supplies the workspace, language and mobile number; the forwarded
            // address shows up in the alert query below.
            HttpContext context = Web.Request("http://127.0.0.1:8080/default.aspx?pg=home&ws=WS1&lang=1&mobileno=447712345678", "X-Forwarded-For", "10.0.0.5", "User-Agent", "Mozilla/5.0");
            // This session value appears in the page column of the query.
            context.Session["WS1_PAGE_CURRENT"] = "home.aspx";
            TextLogger.StoreAuditLogs("WS1", DBLogger.eLogType.audittrail, "Home.Load", "VIEW", "O'Brien viewed");
            string query = Receive(@".\private$\webpms_audit");
            Assert.StartsWith("INSERT INTO audit_trail", query);
            // The apostrophe in O'Brien arrives doubled as O''Brien, so values are escaped
            // SQL-style before they are placed in the text.
            Assert.Contains("VALUES ('WS1', '447712345678', 'UNKNOWN', 'home.aspx', 'Home.Load', 'VIEW', 'O''Brien viewed', 'WEB', '" + context.Session.SessionID + "', '101', '", query);

            context.Session[CacheInfo.LoggedUserKey] = new LoggedUser { LoginId = "agent1", UserId = "u1", MobileNo = "447700000001", SessionId = "s1" };
            TextLogger.StoreAuditLogs("WS1", DBLogger.eLogType.audittrail, "Report.Export", "EXPORT", "done", "", "agent1", "", "9", "3", "4");
            // A logged user and the extra arguments leave the mobile and 'UNKNOWN' columns
            // unchanged; the number from the query string is still used.
            Assert.Contains("'WS1', '447712345678', 'UNKNOWN', 'home.aspx', 'Report.Export', 'EXPORT', 'done'", Receive(@".\private$\webpms_audit"));
            TextLogger.StoreAuditTrail("LOGIN|120", "Login.Submit");
            // StoreAuditTrail takes the mobile number and user id from the logged user, leaves the
            // action empty and puts its first argument in the text column.
            Assert.Contains("'447700000001', 'u1', 'home.aspx', 'Login.Submit', '', 'LOGIN|120'", Receive(@".\private$\webpms_audit"));
            TextLogger.StoreAuditAlerts("too many attempts");
            // Alerts go to their own queue and carry the forwarded address 10.0.0.5.
            Assert.Contains("VALUES ('WS1', 'too many attempts', '10.0.0.5', '101', '", Receive(@".\private$\webpms_alerts"));

            string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "auditsettings.xml");
            // The settings file holds an AUDITTRAIL template made only of placeholders, so the
            // test can see what each one becomes.
            File.WriteAllText(settings, "<SETTINGS><DEBUGLOG><AUDITTRAIL QUEUE=\".\\private$\\webpms_audit\" LABEL=\"AUDITTRAIL\">"
                + "VALUES ('!BROWSER!', '!CLIENTID!', '!NODE!', '!SESSION!')</AUDITTRAIL></DEBUGLOG></SETTINGS>");
            using (Web.Set("APP_SETTINGS_XML", settings))
            {
                // A fresh request with no user agent, no mobile number and no logged user.
                context = Web.Request("http://127.0.0.1:8080/default.aspx?pg=home&ws=WS1");
                TextLogger.StoreAuditLogs("WS1", DBLogger.eLogType.audittrail, "Home.Load", "VIEW", "no agent");
                // Each placeholder is filled from the request: the missing User-Agent gives '' for
                // BROWSER, CLIENTID falls back to '0', NODE falls back to 'NA', and SESSION is the
                // session id.
                Assert.Equal("VALUES ('', '0', 'NA', '" + context.Session.SessionID + "')", Receive(@".\private$\webpms_audit"));
            }
        }

        [Fact]
        public void HttpCallsReturnTheBodyOfTheServer()
        {
            var headers = new Dictionary<string, string> { { "X-Key", "k1" } };
            using (var peer = new HttpPeer())
            {
                string response = "";
                // The ref overload returns true on success and puts the body into response:
                // "ACCEPTED GET ", where the trailing space stands for the empty request body.
                Assert.True(clsWebRequest.Do(HttpPeer.Url + "get", ref response, "test", Trap));
                Assert.Equal("ACCEPTED GET ", response);
                Assert.Equal("ACCEPTED GET ", clsWebRequest.Do(HttpPeer.Url + "get", "test", Trap));
                Dictionary<string, string> replyHeaders = null;
                // This overload also hands back the reply headers, including the X-Peer header
                // that the peer sets.
                Assert.True(clsWebRequest.Do(HttpPeer.Url + "get", ref response, ref replyHeaders, "test", Trap));
                Assert.Equal("yes", replyHeaders["X-Peer"]);
                Assert.True(clsWebRequest.Do(HttpPeer.Url + "get", ref response, headers, "test", Trap));
                // The last argument chooses the HTTP method.
                Assert.Equal("ACCEPTED DELETE ", clsWebRequest.Do(HttpPeer.Url + "item", headers, "test", Trap, "DELETE"));
                Assert.Equal("ACCEPTED GET ", clsWebRequest.PostData(HttpPeer.Url + "get", "test", Trap));
                Assert.Equal("ACCEPTED POST <a/>", clsWebRequest.DoRestPostRequest(HttpPeer.Url + "xml", "<a/>", "test", Trap));
                Assert.Equal("ACCEPTED POST a=1", clsWebRequest.DoRestPostRequestXML(HttpPeer.Url + "form", "a=1", "test", Trap));
                Assert.Equal("ACCEPTED POST {}", clsWebRequest.DoJsonPost(HttpPeer.Url + "json", "{}", headers, "test", Trap));
                Assert.Equal("ACCEPTED POST {}", clsWebRequest.DoJsonPostData(HttpPeer.Url + "json", "{}", headers, "test", Trap));
                Assert.Equal("ACCEPTED POST {}", clsWebRequest.DoJsonPostData(HttpPeer.Url + "json", "{}", headers, "application/vnd+json", "test", Trap));
                Assert.Equal("ACCEPTED PUT {}", clsWebRequest.DoJsonPutData(HttpPeer.Url + "json", "{}", headers, "test", Trap));
                Assert.Equal("ACCEPTED GET ", clsWebRequest.DoJsonGetData(HttpPeer.Url + "json", headers, "test", Trap));
                using (var client = new ExtendedWebClient(new Uri(HttpPeer.Url)) { Timeout = 5000 })
                    Assert.Equal("ACCEPTED GET ", client.DownloadString(HttpPeer.Url + "client"));
                // Each record is method, path, content type, X-Key and body; the double space in
                // the first one is the missing X-Key. These lines pin the content type each helper
                // sends: text/xml, form encoding, text/json by default, a type given by the
                // caller, and application/json for PUT.
                Assert.Contains("POST /xml text/xml  <a/>", peer.Requests);
                Assert.Contains("POST /form application/x-www-form-urlencoded  a=1", peer.Requests);
                Assert.Contains("POST /json text/json k1 {}", peer.Requests);
                Assert.Contains("POST /json application/vnd+json k1 {}", peer.Requests);
                Assert.Contains("PUT /json application/json k1 {}", peer.Requests);
            }
        }

        [Fact]
        public void HttpCallsReturnTheErrorBodyOrTheirFallback()
        {
            using (new HttpPeer())
            {
                string response = "";
                // A 500 reply makes the ref overload return false, yet response is still filled
                // with the error body "FAIL"; the string overloads return that body too.
                Assert.False(clsWebRequest.Do(HttpPeer.Url + "fail", ref response, "test", Trap));
                Assert.Equal("FAIL", response);
                Assert.Equal("FAIL", clsWebRequest.Do(HttpPeer.Url + "fail", "test", Trap));
                Assert.Equal("FAIL", clsWebRequest.DoRestPostRequest(HttpPeer.Url + "fail", "<a/>", "test", Trap));
                Assert.Equal("FAIL", clsWebRequest.DoJsonPutData(HttpPeer.Url + "fail", "{}", null, "test", Trap));
            }
            string none = "";
            // With no listener, the ref overload returns false and leaves response untouched.
            Assert.False(clsWebRequest.Do(NoServer, ref none, "test", Trap));
            Assert.Equal("", none);
            // The fallback differs by wrapper: Do and PostData return "-5", while the XML-form and
            // JSON POST helpers return an empty string.
            Assert.Equal("-5", clsWebRequest.Do(NoServer, "test", Trap));
            Assert.Equal("-5", clsWebRequest.PostData(NoServer, "test", Trap));
            Assert.Equal("", clsWebRequest.DoRestPostRequestXML(NoServer, "a=1", "test", Trap));
            Assert.Equal("", clsWebRequest.DoJsonPost(NoServer, "{}", null, "test", Trap));
            // A malformed address yields an error text, but the prefix is "Error: " from Do and
            // "ERROR:" from DoJsonGetData.
            Assert.StartsWith("Error: ", clsWebRequest.Do("ftp:/bad", "test", Trap));
            Assert.StartsWith("ERROR:", clsWebRequest.DoJsonGetData("ftp:/bad", null, "test", Trap));
        }

        [Fact]
        public void TextAndWapPushReachTheGateway()
        {
            Web.Request("http://127.0.0.1:8080/default.aspx?pg=home&ws=WS1");
            StringBuilder log;
            using (var peer = new HttpPeer())
            {
                // true sends plain text: a GET to the gateway's /sms path with to and the
                // URL-encoded message, in which the space becomes +.
                Assert.True(new Tools().SendContent("Hello there", "447712345678", true, "", out log));
                Assert.StartsWith("GET /sms?to=447712345678&msg=Hello+there", peer.Requests[0]);
                Assert.True(new Tools().SendContent("http://127.0.0.1:8080/WS1/en/offers", "447712345678", false, "Offers", out log));
                Assert.StartsWith("GET /wap?to=447712345678&udh=0605040B8423F0&ud=010601AE02056A0045C60C03" + Hex("127.0.0.1:8080/WS1/en/offers") + "000801" + "03" + Hex("Offers") + "000101&part= ", peer.Requests[1]);
                // A URL of over 200 characters does not fit one message and goes out as two
                // requests. Their udh values share the same opening and differ in their endings,
                // and only the second carries part=(2/2).
                Assert.True(new Tools().SendContent("http://127.0.0.1:8080/" + new string('p', 200), "447712345678", false, "Long", out log));
                Assert.Equal(new[] { "0B0504", "0B0504" }, new[] { Query(peer.Requests[2], "udh").Substring(0, 6), Query(peer.Requests[3], "udh").Substring(0, 6) });
                Assert.EndsWith("0201", Query(peer.Requests[2], "udh"));
                Assert.EndsWith("0202", Query(peer.Requests[3], "udh"));
                Assert.Contains("part=(2/2)", peer.Requests[3]);
                // Content that is only whitespace is refused with false.
                Assert.False(new Tools().SendContent("  ", "447712345678", true, "", out log));
            }
            // After the peer is disposed no gateway answers, so the push returns false.
            Assert.False(new Tools().SendContent("http://127.0.0.1:8080/", "447712345678", false, "No gateway", out log));
        }

        private static string Hex(string text)
        {
            // Writes the UTF-8 bytes as upper-case hex with the dashes removed, e.g. "Offers"
            // becomes 4F6666657273.
            return BitConverter.ToString(Encoding.UTF8.GetBytes(text)).Replace("-", "");
        }

        private static string Query(string request, string key)
        {
            // The second space-separated field of an HttpPeer record is the path and query; a
            // dummy host turns it into a full Uri so its query can be parsed.
            return HttpUtility.ParseQueryString(new Uri("http://h" + request.Split(' ')[1]).Query)[key];
        }

        [Fact]
        public void MailReachesTheSmtpListener()
        {
            string attachment = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "report.csv");
            File.WriteAllText(attachment, "a,b");
            Web.Request("http://127.0.0.1:8080/");
            // Port 25 takes the calls that name no port, and the 2525 listener gets only the call
            // that passes 2525.
            using (var smtp = new SmtpPeer(25))
            using (var other = new SmtpPeer(2525))
            {
                // The short overload gives no host or sender; for WS9, which has no settings, the
                // same overload returns false below.
                Assert.True(Tools.sendMail("WS1", "user@example.com", "user", "Welcome", "<b>Hi</b>"));
                Assert.True(Tools.sendMail("WS1", "from@example.com", "to@example.com", "cc@example.com", "Report", "body", "", "", "127.0.0.1", attachment));
                Assert.True(Tools.sendMail("WS1", "from@example.com", "to@example.com", "", "bcc@example.com", "Bcc", "body", "", "", "127.0.0.1", ""));
                Assert.True(Tools.sendMail("WS1", "from@example.com", "bcc@example.com", "Only bcc", "body", "", "", "127.0.0.1", ""));
                Assert.True(Tools.sendMail("WS1", "from@example.com", "to@example.com", "", "Port", "body", "", "", "127.0.0.1", 2525, false, attachment));
                // A missing recipient, sender or host each makes sendMail return false, and none
                // of these reaches a listener, as the count of four shows.
                Assert.False(Tools.sendMail("WS1", "from@example.com", "", "", "No one", "body", "", "", "127.0.0.1", ""));
                Assert.False(Tools.sendMail("WS1", "", "to@example.com", "", "No sender", "body", "", "", "127.0.0.1", ""));
                Assert.False(Tools.sendMail("WS1", "from@example.com", "to@example.com", "", "No host", "body", "", "", "", ""));
                Assert.False(Tools.sendMail("WS9", "user@example.com", "user", "No settings", "body"));
                // Four messages arrive on port 25: the four successful calls other than the one
                // sent to 2525.
                Assert.Equal(4, smtp.Messages.Count);
                Assert.Contains("Subject: Welcome", smtp.Messages[0]);
                Assert.Contains("RCPT TO:<user@example.com>", smtp.Messages[0]);
                Assert.Contains("RCPT TO:<cc@example.com>", smtp.Messages[1]);
                Assert.Contains("report.csv", smtp.Messages[1]);
                Assert.Contains("RCPT TO:<bcc@example.com>", smtp.Messages[2]);
                // The Bcc address is a RCPT recipient but appears nowhere from the Subject header
                // onward, so it is kept out of the message headers.
                Assert.DoesNotContain("bcc@example.com", smtp.Messages[2].Substring(smtp.Messages[2].IndexOf("Subject")));
                Assert.Contains("Subject: Only bcc", smtp.Messages[3]);
                Assert.Contains("report.csv", other.Messages[0]);
            }
        }

        [Fact]
        public void TrapsReachTheManagerOnlyWhenConfigured()
        {
            Web.Request("http://127.0.0.1:8080/");
            // Listens on the standard SNMP trap port 162 with a 3-second receive timeout, so the
            // case where no trap is sent comes to an end.
            using (var manager = new UdpClient(new IPEndPoint(IPAddress.Loopback, 162)) { Client = { ReceiveTimeout = 3000 } })
            {
                string marker = Guid.NewGuid().ToString("N");
                // A unique marker ties both the datagram and the log line to this call.
                SNMPMonitor.Send(SNMPCodes.OTP_SVC_ERROR, eTrapLevel.CRITICAL, 42, TrapList.GetMessageDB("Test.Send()", "SP_X", marker));
                IPEndPoint from = null;
                string datagram = Encoding.UTF8.GetString(manager.Receive(ref from));
                Assert.Contains("Trap-0412000042::SP:7[101];", datagram);
                Assert.Contains("MSG:" + marker, datagram);
                // The datagram carries the public community string.
                Assert.Contains("public", datagram);
                // The same trap is also written to the CriticalSNMPAlerts log with its fields
                // separated by pipes.
                string alerts = Web.Log("CriticalSNMPAlerts");
                Assert.Contains("OTP_SVC_ERROR|", alerts);
                Assert.Contains("|42|SP:7[101];", alerts);
                Assert.Contains("MSG:" + marker, alerts);
                // With no manager address nothing is sent, so Receive runs out its 3 seconds and
                // throws SocketException.
                using (Web.Set("SNMP_IP", ""))
                {
                    SNMPMonitor.Send(SNMPCodes.SQL_CON, eTrapLevel.CRITICAL, 43, "not sent");
                    Assert.Throws<SocketException>(() => manager.Receive(ref from));
                }
            }
        }

        [Fact]
        public void CompressionFollowsAcceptEncoding()
        {
            HttpContext context = Web.Request("http://127.0.0.1:8080/", "Accept-Encoding", "gzip, deflate");
            Assert.True(GZip.IsGZipSupported());
            // With both encodings accepted, GZipEncodePage picks deflate and sets a DeflateStream
            // filter and a Content-Encoding header.
            GZip.GZipEncodePage();
            Assert.IsType<DeflateStream>(context.Response.Filter);
            Assert.Equal("deflate", Web.SentHeaders(context)["Content-Encoding"]);
            context = Web.Request("http://127.0.0.1:8080/", "Accept-Encoding", "gzip, deflate");
            // For the same header, DoCompression picks gzip, and its header is checked under the
            // name Content-encoding.
            GZip.DoCompression();
            Assert.IsType<GZipStream>(context.Response.Filter);
            Assert.Equal("gzip", Web.SentHeaders(context)["Content-encoding"]);
            // Without Accept-Encoding, compression is reported as unsupported and no encoding
            // header is sent.
            context = Web.Request("http://127.0.0.1:8080/");
            Assert.False(GZip.IsGZipSupported());
            GZip.GZipEncodePage();
            Assert.False(Web.SentHeaders(context).ContainsKey("Content-Encoding"));
        }
    }
}
