// Stand-in for Mono.Android's Android.Webkit. The WebView is a renderer with no script engine:
// http(s) pages are fetched for real (Basic auth goes through the client), file:///android_asset/
// reads the app's Assets/, scripts go to the host's page part, and JavaScript interfaces are kept
// by name for the page part to call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Views;
using Stubs;

namespace Android.Webkit
{
    public enum HitTestResult
    {
        UnknownType = 0,
        SrcAnchorType = 7,
        SrcImageAnchorType = 8
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JavascriptInterfaceAttribute : Attribute
    {
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public interface IDownloadListener
    {
        void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength);
    }

    public class DownloadEventArgs : EventArgs
    {
        public DownloadEventArgs(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }

    public class WebSettings
    {
        public bool MediaPlaybackRequiresUserGesture { get; set; } = true;
        public bool DomStorageEnabled { get; set; }
        public bool JavaScriptEnabled { get; set; }
        public bool SupportMultipleWindows { get; private set; }
        public bool SupportZoom { get; private set; } = true;

        public void SetSupportMultipleWindows(bool support)
        {
            SupportMultipleWindows = support;
        }

        public void SetSupportZoom(bool support)
        {
            SupportZoom = support;
        }
    }

    public class CookieManager
    {
        public static CookieManager Instance { get; } = new CookieManager();

        /// <summary>
        /// Does nothing in this stub, unlike Android, where it sets whether this WebView accepts
        /// third-party cookies.
        /// </summary>
        public void SetAcceptThirdPartyCookies(WebView webview, bool accept)
        {
        }
    }

    public class HttpAuthHandler : Java.Lang.Object
    {
        private readonly WebView view;
        private readonly string url;

        internal HttpAuthHandler(WebView view, string url)
        {
            this.view = view;
            this.url = url;
        }

        public void Proceed(string username, string password)
        {
            string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            Task.Run(() => view.Fetch(url, credentials));
        }

        /// <summary>
        /// Does nothing in this stub, so no page and no error follow; on Android, cancelling ends
        /// the authentication request and the page does not load.
        /// </summary>
        public void Cancel()
        {
        }
    }

    public class SslErrorHandler : Java.Lang.Object
    {
        /// <summary>
        /// Empty here, while Android's Cancel stops this request and the pending requests of the
        /// WebView that had the certificate error.
        /// </summary>
        public void Cancel()
        {
        }
    }

    public class PermissionRequest : Java.Lang.Object
    {
        private readonly string[] resources;

        public PermissionRequest(string[] resources)
        {
            this.resources = resources;
        }

        public string[] Granted { get; private set; }
        public bool Denied { get; private set; }

        public string[] GetResources()
        {
            return resources;
        }

        public void Grant(string[] resources)
        {
            Granted = resources;
            Console.WriteLine("page gets capture: " + string.Join(", ", resources));
        }

        public void Deny()
        {
            Denied = true;
            Console.WriteLine("page gets no capture: " + string.Join(", ", this.resources));
        }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnReceivedHttpAuthRequest(WebView view, HttpAuthHandler handler, string host, string realm)
        {
            handler.Cancel();
        }

        public virtual void OnPageFinished(WebView view, string url)
        {
        }

        public virtual void OnReceivedSslError(WebView view, SslErrorHandler handler, Android.Net.Http.SslError error)
        {
            handler.Cancel();
        }

        [Obsolete]
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            return false;
        }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Message resultMsg)
        {
            return false;
        }

        public virtual bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams)
        {
            return false;
        }

        public virtual void OnPermissionRequest(PermissionRequest request)
        {
            request.Deny();
        }

        public virtual void OnPermissionRequestCanceled(PermissionRequest request)
        {
        }

        public class FileChooserParams : Java.Lang.Object
        {
            public virtual Intent CreateIntent()
            {
                var intent = new Intent("android.intent.action.GET_CONTENT");
                intent.AddCategory("android.intent.category.OPENABLE");
                return intent;
            }

            public static Android.Net.Uri[] ParseResult(int resultCode, Intent data)
            {
                if (resultCode != (int)Android.App.Result.Ok || data?.Data == null)
                    return null;
                return new[] { data.Data };
            }
        }
    }

    public class WebView : View
    {
        private static readonly HttpClient http = new HttpClient();
        // Credentials that a server accepted, sent again to it without a new challenge.
        private static readonly Dictionary<string, string> authCache = new Dictionary<string, string>();

        /// <summary>
        /// The host's page part: answers a script evaluated in a page (null: the page answers null).
        /// </summary>
        public static Func<WebView, string, string> PageAnswerer { get; set; }

        private readonly List<string> history = new List<string>();
        private int current = -1;

        public WebView(Context context) : base(context)
        {
        }

        public WebSettings Settings { get; } = new WebSettings();
        public WebViewClient Client { get; private set; }
        public WebChromeClient ChromeClient { get; private set; }
        public Dictionary<string, Java.Lang.Object> JavascriptInterfaces { get; } = new Dictionary<string, Java.Lang.Object>();
        public List<string> Scripts { get; } = new List<string>();
        public string Url { get; private set; }
        public string Content { get; private set; }
        public HitTestResult LastHit { get; set; } = new HitTestResult();

        public event EventHandler<DownloadEventArgs> Download;

        /// <summary>
        /// A no-op here; Android turns on remote debugging of web contents in the app's WebViews.
        /// </summary>
        public static void SetWebContentsDebuggingEnabled(bool enabled)
        {
        }

        public void SetWebViewClient(WebViewClient client)
        {
            Client = client;
        }

        public void SetWebChromeClient(WebChromeClient client)
        {
            ChromeClient = client;
        }

        /// <summary>
        /// Clears nothing here, not even the stored Basic credentials in authCache, while Android
        /// empties the WebView's resource cache.
        /// </summary>
        public void ClearCache(bool includeDiskFiles)
        {
        }

        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName)
        {
            lock (JavascriptInterfaces)
                JavascriptInterfaces[interfaceName] = obj;
        }

        public void LoadUrl(string url)
        {
            if (url.StartsWith("javascript:"))
            {
                EvaluateJavascript(url.Substring("javascript:".Length), null);
                return;
            }
            Task.Run(() => Fetch(url, null));
        }

        /// <summary>
        /// The user follows a link in the page: the client may take it over, else it loads here.
        /// </summary>
        public void Navigate(string url)
        {
#pragma warning disable 612, 618
            if (Client == null || !Client.ShouldOverrideUrlLoading(this, url))
#pragma warning restore 612, 618
                LoadUrl(url);
        }

        internal void Fetch(string url, string credentials)
        {
            const string asset = "file:///android_asset/";
            // A missing asset only writes a line to the console and leaves Url, Content and
            // history as they were, whereas Android shows an error page for it.
            if (url.StartsWith(asset))
            {
                string file = Path.Combine(Host.AppDir, "Assets", url.Substring(asset.Length).Split('?', '#')[0]);
                if (File.Exists(file))
                    Loaded(url, File.ReadAllText(file));
                else
                    Console.WriteLine("WebView: no asset " + file);
                return;
            }
            string origin = new System.Uri(url).GetLeftPart(UriPartial.Authority);
            lock (authCache)
            {
                if (credentials == null)
                    authCache.TryGetValue(origin, out credentials);
            }
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    if (credentials != null)
                        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                    using (var response = http.Send(request))
                    {
                        // Only a Basic challenge reaches the client here; a 401 with any other
                        // scheme loads its body as the page, while Android also passes other
                        // schemes such as Digest to OnReceivedHttpAuthRequest.
                        var challenge = response.Headers.WwwAuthenticate.FirstOrDefault(h => h.Scheme == "Basic");
                        if (response.StatusCode == HttpStatusCode.Unauthorized && challenge != null)
                        {
                            string realm = challenge.Parameter?.Split('"').Skip(1).FirstOrDefault();
                            var handler = new HttpAuthHandler(this, url);
                            Host.RunOnMain(() => Client?.OnReceivedHttpAuthRequest(this, handler, new System.Uri(url).Host, realm));
                            return;
                        }
                        if (credentials != null)
                        {
                            lock (authCache)
                                authCache[origin] = credentials;
                        }
                        Loaded(url, response.Content.ReadAsStringAsync().Result);
                    }
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is InvalidOperationException || e is TaskCanceledException)
            {
                Console.WriteLine("WebView: " + url + ": " + e.Message);
            }
        }

        private void Loaded(string url, string content)
        {
            lock (history)
            {
                history.RemoveRange(current + 1, history.Count - current - 1);
                history.Add(url);
                current = history.Count - 1;
                Url = url;
                Content = content;
            }
            Host.Post(() => Client?.OnPageFinished(this, url));
        }

        /// <summary>
        /// The script goes to the host's page part, whose answer reaches the callback on the UI
        /// thread, as JSON text.
        /// </summary>
        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            // The answerer runs at once on the calling thread, with no check of which thread that
            // is, unlike Android, where WebView methods must be called on the UI thread and the
            // script runs in the page.
            lock (Scripts)
                Scripts.Add(script);
            string answer = PageAnswerer?.Invoke(this, script) ?? "null";
            if (resultCallback != null)
                Host.Post(() => resultCallback.OnReceiveValue(new Java.Lang.String(answer)));
        }

        public bool CanGoBack()
        {
            lock (history)
                return current > 0;
        }

        /// <summary>
        /// Only moves the history index and Url; Content keeps the last page fetched and nothing is
        /// loaded again, whereas Android shows the earlier page.
        /// </summary>
        public void GoBack()
        {
            string url;
            lock (history)
            {
                if (current <= 0)
                    return;
                current--;
                url = history[current];
                Url = url;
            }
            Host.Post(() => Client?.OnPageFinished(this, url));
        }

        public HitTestResult GetHitTestResult()
        {
            return LastHit;
        }

        /// <summary>
        /// Puts only the "url" key and does not send the message to its target, whereas Android
        /// fills url, title and src and sends hrefMsg back.
        /// </summary>
        public void RequestFocusNodeHref(Message hrefMsg)
        {
            hrefMsg.Data.PutString("url", LastHit.Href);
        }

        /// <summary>
        /// The page's file input asks for files; the callback gets the chosen ones.
        /// </summary>
        public bool ShowFileChooser(IValueCallback filePathCallback)
        {
            return ChromeClient != null && ChromeClient.OnShowFileChooser(this, filePathCallback, new WebChromeClient.FileChooserParams());
        }

        /// <summary>
        /// The user opens a link in a new window (target="_blank").
        /// </summary>
        public bool OpenWindow(HitTestResult hit)
        {
            LastHit = hit;
            return ChromeClient != null && ChromeClient.OnCreateWindow(this, false, true, new Message());
        }

        /// <summary>
        /// The page asks for media capture (getUserMedia).
        /// </summary>
        public PermissionRequest RequestPermission(params string[] resources)
        {
            var request = new PermissionRequest(resources);
            Host.RunOnMain(() => (ChromeClient ?? new WebChromeClient()).OnPermissionRequest(request));
            return request;
        }

        /// <summary>
        /// The page starts a download.
        /// </summary>
        public void StartDownload(string url)
        {
            Download?.Invoke(this, new DownloadEventArgs(url));
        }

        /// <summary>
        /// The page's script calls a method of a JavaScript interface, on a thread of its own as on
        /// a device; text arguments are converted to the method's parameter types.
        /// </summary>
        public object CallInterface(string interfaceName, string method, params string[] args)
        {
            Java.Lang.Object target;
            lock (JavascriptInterfaces)
                target = JavascriptInterfaces[interfaceName];
            var m = target.GetType().GetMethods().First(x => x.Name == method && x.GetParameters().Length == args.Length && x.GetCustomAttribute<JavascriptInterfaceAttribute>() != null);
            var values = m.GetParameters().Select((p, i) => args[i] == null ? null : Convert.ChangeType(args[i], p.ParameterType)).ToArray();
            return Task.Run(() => m.Invoke(target, values)).Result;
        }

        public class HitTestResult : Java.Lang.Object
        {
            public string Extra { get; set; }
            public string Href { get; set; }
            public global::Android.Webkit.HitTestResult Type { get; set; }
        }
    }
}
