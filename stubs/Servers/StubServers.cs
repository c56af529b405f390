// Stand-ins for the servers the app talks to, on 127.0.0.1: the provisioning service
// (ca_provisioning.php), the web app page behind Basic auth, the push service and a Sentry store
// endpoint. Known apps and keys come from servers.json.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Web;

namespace Stubs
{
    public class StubServers : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JsonElement config;

        /// <summary>
        /// Push registrations by uuid, each the form fields of its enable.
        /// </summary>
        public readonly ConcurrentDictionary<string, NameValueCollection> Registrations = new ConcurrentDictionary<string, NameValueCollection>();
        public readonly List<string> SentryEvents = new List<string>();
        public readonly string BaseUrl;

        public StubServers(int port, string configFile)
        {
            config = JsonDocument.Parse(File.ReadAllText(configFile)).RootElement;
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string configFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "servers.json");
            using (new StubServers(port, configFile))
            {
                Console.WriteLine("stub servers on 127.0.0.1:" + port);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(o => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            int status = 200;
            string body;
            try
            {
                if (path.EndsWith("/ca_provisioning.php"))
                    body = Provision(request.QueryString);
                else if (path.StartsWith("/webapp/"))
                    body = WebApp(request, context.Response, ref status);
                else if (path == "/push" && request.HttpMethod == "POST")
                    body = Push(HttpUtility.ParseQueryString(ReadBody(request)), ref status);
                else if (path.StartsWith("/api/") && path.EndsWith("/store/"))
                    body = Store(ReadBody(request));
                else
                {
                    status = 404;
                    body = "Not Found";
                }
            }
            catch (Exception e)
            {
                status = 500;
                body = e.Message;
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            Stream stream = request.InputStream;
            if (request.Headers["Content-Encoding"] == "gzip")
                stream = new GZipStream(stream, CompressionMode.Decompress);
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private JsonElement? FindApp(Func<JsonElement, bool> match)
        {
            foreach (var app in config.GetProperty("apps").EnumerateArray())
            {
                if (match(app))
                    return app;
            }
            return null;
        }

        private string Provision(NameValueCollection query)
        {
            var app = FindApp(a => a.GetProperty("appidentifier").GetString() == query["appidentifier"] && a.GetProperty("apikey").GetString() == query["apikey"]);
            if (app == null)
                return "<?xml version=\"1.0\"?><Response><Error>Unknown appidentifier or apikey</Error></Response>";
            var a = app.Value;
            string redirect = a.GetProperty("RedirectURL").GetString();
            return "<?xml version=\"1.0\"?><Response><CAProvisioning>"
                + "<RedirectURL>" + SecurityElement.Escape(redirect.StartsWith("/") ? BaseUrl + redirect : redirect) + "</RedirectURL>"
                + "<HttpUsername>" + SecurityElement.Escape(a.GetProperty("HttpUsername").GetString()) + "</HttpUsername>"
                + "<HttpPassword>" + SecurityElement.Escape(a.GetProperty("HttpPassword").GetString()) + "</HttpPassword>"
                + "</CAProvisioning></Response>";
        }

        private string WebApp(HttpListenerRequest request, HttpListenerResponse response, ref int status)
        {
            string auth = request.Headers["Authorization"];
            string credentials = auth != null && auth.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))) : null;
            var app = FindApp(a => a.GetProperty("HttpUsername").GetString() + ":" + a.GetProperty("HttpPassword").GetString() == credentials);
            if (app == null)
            {
                status = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"webapp\"");
                return "Unauthorized";
            }
            return "<!DOCTYPE html><html><head><title>Web app</title></head><body><h1>Web app</h1><p>Signed in as "
                + SecurityElement.Escape(app.Value.GetProperty("HttpUsername").GetString()) + "</p></body></html>";
        }

        private string Push(NameValueCollection form, ref int status)
        {
            if (form["apikey"] != config.GetProperty("push_apikey").GetString())
            {
                status = 403;
                return "bad apikey";
            }
            string uuid = form["uuid"];
            switch (form["action"])
            {
                case "ping":
                    return "pong!";
                case "enable":
                    var missing = new[] { "uuid", "sip_user", "sip_domain", "sip_password", "token", "platform" }.Where(f => string.IsNullOrEmpty(form[f])).ToList();
                    if (missing.Count > 0)
                        return "enable FAILED: missing " + string.Join(",", missing);
                    Registrations[uuid] = form;
                    return "enable OK";
                case "disable":
                    return uuid != null && Registrations.TryRemove(uuid, out _) ? "disable OK" : "disable FAILED: not registered";
                case "status":
                    return uuid != null && Registrations.ContainsKey(uuid) ? "status OK" : "status FAILED: not registered";
                default:
                    status = 400;
                    return "unknown action";
            }
        }

        /// <summary>
        /// Sentry's own store endpoint checks the sentry_key from the auth header and the project
        /// id in the path, and rejects unknown ones; this stub checks neither and stores any body
        /// posted under a path ending in /store/.
        /// </summary>
        private string Store(string sentryEvent)
        {
            lock (SentryEvents)
                SentryEvents.Add(sentryEvent);
            Console.WriteLine("sentry event: " + sentryEvent);
            string id = JsonDocument.Parse(sentryEvent).RootElement.TryGetProperty("event_id", out var e) ? e.GetString() : "";
            return "{\"id\":\"" + id + "\"}";
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
