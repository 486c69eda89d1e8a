/*
 * Gives the tests a working System.Web request outside a web server. Worker plays the server and
 * feeds HttpContext its URL, verb, headers and body, recording any response headers it receives.
 * Start binds each new context to a fresh session and to the configuration system built from the
 * test assembly's config. Set rewrites that config file and rebuilds the configuration system,
 * returning an object that writes the earlier values back. Sql and Log let tests check the
 * database and the day's log files.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using MySqlConnector;
using System.Web;
using System.Web.SessionState;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebPMS.Tests
{
    /// <summary>Makes the request that the web application's page code runs in, and sets settings.</summary>
    public static class Web
    {
        static Web()
        {
            // Outside a host, System.Web puts in a configuration system that finds no web.config;
            // put back the one that reads this test assembly's config, which is the site's web.config.
            new HttpContext(new Worker(new Uri("http://127.0.0.1/"), new string[0]));
            // Built once by reflection from the internal client type; Start and Set write it into
            // ConfigurationManager.
            ClientSystem = Activator.CreateInstance(typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true);
        }

        private static object ClientSystem;

        /// <summary>
        /// ConfigurationManager's private static field holding the active configuration system.
        /// </summary>
        private static readonly FieldInfo ConfigSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>Sets HttpContext.Current to a request for url with the given headers and a new session.</summary>
        public static HttpContext Request(string url, params string[] headers)
        {
            // headers alternate name and value, for example "Host", "x".
            return Start(new Worker(new Uri(url), headers));
        }

        /// <summary>Sets HttpContext.Current to a POST of the url-encoded form to url.</summary>
        public static HttpContext Post(string url, string form)
        {
            byte[] body = System.Text.Encoding.UTF8.GetBytes(form);
            // Setting Body makes the verb POST, and the form content type lets Request.Form parse
            // the body.
            return Start(new Worker(new Uri(url), new[] { "Content-Type", "application/x-www-form-urlencoded", "Content-Length", body.Length.ToString() }) { Body = body });
        }

        private static HttpContext Start(Worker worker)
        {
            var context = new HttpContext(worker);
            // A 24-character id taken from a GUID, a 20-minute timeout and in-process mode; each
            // request gets an empty session.
            var session = new HttpSessionStateContainer(Guid.NewGuid().ToString("N").Substring(0, 24), new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
            SessionStateUtility.AddHttpSessionStateToContext(context, session);
            HttpContext.Current = context;
            // Put back after every new context so that page code reading ConfigurationManager sees
            // the test config.
            ConfigSystem.SetValue(null, ClientSystem);
            return context;
        }


        /// <summary>The response headers the request sent, once its response is flushed.</summary>
        public static Dictionary<string, string> SentHeaders(HttpContext context)
        {
            // Flushing makes HttpResponse pass its headers to Worker, which stores them in Sent.
            context.Response.Flush();
            return ((Worker)typeof(HttpContext).GetField("WorkerRequest", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context)).Sent;
        }

        /// <summary>An HttpApplication for the current request, as the host hands it to Begin.</summary>
        public static HttpApplication Application()
        {
            var app = new HttpApplication();
            // HttpApplication exposes no setter for its context; setting the private field lets
            // code passed this object reach the current request.
            typeof(HttpApplication).GetField("context", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app, HttpContext.Current);
            return app;
        }

        /// <summary>Sets appSettings pairs ("" removes a key) until disposed; "DSN:name" pairs set a connection string.</summary>
        public static IDisposable Set(params string[] pairs)
        {
            // Holds name and old-value pairs, handed back to Set on dispose to restore the earlier
            // state.
            var old = new List<string>();
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            for (int i = 0; i < pairs.Length; i += 2)
            {
                if (pairs[i].StartsWith("DSN:"))
                {
                    // A "DSN:" prefix names a connection string, for example "DSN:DSN_OBDEREL".
                    var dsn = config.ConnectionStrings.ConnectionStrings[pairs[i].Substring(4)];
                    old.Add(pairs[i]); old.Add(dsn.ConnectionString);
                    dsn.ConnectionString = pairs[i + 1];
                    continue;
                }
                // A key that was absent is recorded as "", so the undo removes it again rather
                // than leaving an empty value.
                old.Add(pairs[i]); old.Add(ConfigurationManager.AppSettings[pairs[i]] ?? "");
                // The key is removed before adding, so setting an existing key replaces its value
                // instead of adding a second one.
                config.AppSettings.Settings.Remove(pairs[i]);
                if (pairs[i + 1] != "") config.AppSettings.Settings.Add(pairs[i], pairs[i + 1]);
            }
            // Saved to the test assembly's config file, so the rebuilt configuration system reads
            // the new values.
            config.Save(ConfigurationSaveMode.Modified);
            // Mono's configuration system reads the file once: a new one reads the saved file.
            ClientSystem = Activator.CreateInstance(ClientSystem.GetType(), true);
            ConfigSystem.SetValue(null, ClientSystem);
            // Restoring runs Set again with the old values, which saves the file once more.
            return new Undo(() => Set(old.ToArray()));
        }

        /// <summary>Runs SQL with parameters @p0, @p1... on the test database; returns the first value.</summary>
        public static object Sql(string sql, params object[] values)
        {
            // Opens a new connection to the database named by DSN_OBDEREL on each call.
            using (var connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["DSN_OBDEREL"].ConnectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                // Values bind by position: the first to @p0, the second to @p1, and so on.
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
                // ExecuteScalar returns the first column of the first row, or null when the query
                // returns no rows.
                return command.ExecuteScalar();
            }
        }

        /// <summary>Today's log file of a category.</summary>
        public static string Log(string category)
        {
            // The name is the category, an underscore and today's date as yyyyMMdd; a missing file
            // reads as "".
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", category + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>
        /// Runs its action once; later Dispose calls do nothing.
        /// </summary>
        private class Undo : IDisposable
        {
            private Action action;
            public Undo(Action action) { this.action = action; }
            public void Dispose() { if (action != null) action(); action = null; }
        }

        /// <summary>
        /// Stands in for the web server: the request comes from the Uri, the header pairs and Body,
        /// while response bodies and status are discarded and only headers are kept.
        /// </summary>
        private class Worker : HttpWorkerRequest
        {
            private readonly Uri uri;
            /// <summary>
            /// Header names match regardless of case; a repeated name keeps its last value.
            /// </summary>
            private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public Worker(Uri uri, string[] pairs)
            {
                this.uri = uri;
                for (int i = 0; i < pairs.Length; i += 2) headers[pairs[i]] = pairs[i + 1];
            }

            public override string GetUriPath() { return uri.AbsolutePath; }
            /// <summary>
            /// HttpRequest expects the query without its leading "?".
            /// </summary>
            public override string GetQueryString() { return uri.Query.TrimStart('?'); }
            public override string GetRawUrl() { return uri.PathAndQuery; }
            public byte[] Body;
            public override string GetHttpVerbName() { return Body == null ? "GET" : "POST"; }
            public override byte[] GetPreloadedEntityBody() { return Body; }
            /// <summary>
            /// The whole body is handed over at once, so nothing more is read from a stream.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            // An https request comes from a remote client.
            public override bool IsSecure() { return uri.Scheme == "https"; }
            public override string GetHttpVersion() { return "HTTP/1.1"; }
            /// <summary>
            /// Plain http requests appear to come from the local machine.
            /// </summary>
            public override string GetRemoteAddress() { return IsSecure() ? "192.0.2.10" : "127.0.0.1"; }
            public override int GetRemotePort() { return 50000; }
            public override string GetLocalAddress() { return "127.0.0.1"; }
            public override int GetLocalPort() { return uri.Port; }
            public override string GetServerName() { return uri.Host; }
            public override string GetAppPath() { return "/"; }
            /// <summary>
            /// The site's files, such as config and XML definitions, resolve against the test
            /// output folder.
            /// </summary>
            public override string GetAppPathTranslated() { return AppDomain.CurrentDomain.BaseDirectory; }
            public override string GetFilePath() { return uri.AbsolutePath; }
            public override string GetKnownRequestHeader(int index)
            {
                string value;
                // Known headers are requested by index; the index maps to its standard name, which
                // is then looked up in the pairs.
                return headers.TryGetValue(GetKnownRequestHeaderName(index), out value) ? value : null;
            }
            public override string[][] GetUnknownRequestHeaders()
            {
                // Every pair whose name is not a known header is passed on as an unknown header.
                return headers.Where(h => GetKnownRequestHeaderIndex(h.Key) < 0).Select(h => new[] { h.Key, h.Value }).ToArray();
            }
            /// <summary>
            /// Response headers as the response sent them, read back through SentHeaders.
            /// </summary>
            public readonly Dictionary<string, string> Sent = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public override void SendStatus(int statusCode, string statusDescription) { }
            public override void SendKnownResponseHeader(int index, string value) { Sent[GetKnownResponseHeaderName(index)] = value; }
            public override void SendUnknownResponseHeader(string name, string value) { Sent[name] = value; }
            public override void SendResponseFromMemory(byte[] data, int length) { }
            public override void SendResponseFromFile(string filename, long offset, long length) { }
            public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
            public override void FlushResponse(bool finalFlush) { }
            public override void EndOfRequest() { }
        }
    }
}
