using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Stubs;
using TallaLio.Android;
using Xunit;

namespace TallaLio.Android.Tests
{
    /// <summary>
    /// The app as the launcher starts it, against the stub servers, with the settings pointing at
    /// them. One host a test run: the activity is single task.
    /// </summary>
    public class AppFixture : IDisposable
    {
        public readonly StubServers Servers;

        public AppFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Servers = new StubServers(port, Path.Combine(AppContext.BaseDirectory, "servers.json"));
            Environment.SetEnvironmentVariable("TALLALIO_PROVISIONING_URL", Servers.BaseUrl + "/ma/ca_provisioning.php");
            Environment.SetEnvironmentVariable("TALLALIO_SENTRY_DSN", "http://publickey@127.0.0.1:" + port + "/1");
            // A first launch from the install referrer's link: the clipboard holds its parameters.
            Launcher.Program.Start(Path.Combine(Path.GetTempPath(), "tallalio-tests-" + Guid.NewGuid().ToString("N")), "clip install_referrer=sys1&invite_h=firstlaunch");
            Eventually(() => Activity.webviewloaded);
            StartUrl = Activity.webview.Url;
        }

        public string StartUrl { get; }

        public string AccountJson
        {
            get { return "{\"sip_user\":\"100\",\"sip_password\":\"pw\",\"sip_domain\":\"pbx.example\",\"wss_port\":\"8089\",\"push_url\":\"" + Servers.BaseUrl + "/push\"}"; }
        }

        /// <summary>
        /// The web app page calls clientapp, as the launcher's "page" command.
        /// </summary>
        public string Page(string call)
        {
            return Launcher.Program.Execute("page " + call);
        }

        /// <summary>
        /// The page's softphone set-up: the SIP client runs with the test account.
        /// </summary>
        public void ConfigureSoftphone()
        {
            if (Activity.sipClientHandler == null)
            {
                Page("SetPreferredSoftphoneType webrtc");
                Eventually(() => Activity.sipClientHandler != null && Activity.webRtcClient != null);
                Assert.Equal("True", Page("ConfigureNative " + AccountJson));
            }
            Eventually(() => Activity.sipClientHandler.sipAccountUser == "100");
        }

        public global::Android.App.NotificationManager Tray
        {
            get { return (global::Android.App.NotificationManager)Activity.GetSystemService(global::Android.Content.Context.NotificationService); }
        }

        /// <summary>
        /// The notification in the tray under that tag and id, or null.
        /// </summary>
        public global::Android.App.Notification Posted(string tag, int id)
        {
            lock (Tray.Posted)
                return Tray.Posted.TryGetValue((tag, id), out var n) ? n : null;
        }

        /// <summary>
        /// The JsSIP page calls its clientapp, as the launcher's "sip" command.
        /// </summary>
        public string Sip(string call)
        {
            return Launcher.Program.Execute("sip " + call);
        }

        /// <summary>
        /// The softphone is set up and its JsSIP page has loaded; no call is up.
        /// </summary>
        public void ReadyForCalls()
        {
            ConfigureSoftphone();
            Eventually(() => Activity.jsSIPjsinterface.webViewLoaded);
            Launcher.Program.Execute("js CallActive() false");
            Launcher.Program.Execute("js CallHasVideo() false");
            if (Activity.callScreen.Call != null && !Activity.callScreen.Call.Ended.HasValue)
                Sip("JsSIPEventCall closed");
            Eventually(() => Activity.callHandler.GetCurrentCallState() == SoftphoneCallState.Terminated);
            // The last call's peer connection is gone before the next call's offer.
            Eventually(() =>
            {
                Activity.webRtcClient.Disconnect();
                string stats = null;
                Activity.webRtcClient.GetStats(s => stats = s);
                return stats == "";
            });
            Thread.Sleep(100);
        }

        public bool SipPageGot(string script)
        {
            lock (Activity.jsSIPwebview.Scripts)
                return Activity.jsSIPwebview.Scripts.Contains(script);
        }

        public int SipPageCount(string script)
        {
            lock (Activity.jsSIPwebview.Scripts)
                return Activity.jsSIPwebview.Scripts.Count(s => s == script);
        }

        /// <summary>
        /// The scripts a page got so far (the main thread adds to them meanwhile).
        /// </summary>
        public static System.Collections.Generic.List<string> Scripts(global::Android.Webkit.WebView view)
        {
            lock (view.Scripts)
                return view.Scripts.ToList();
        }

        /// <summary>
        /// How often the web app page has loaded (each load sets the API key).
        /// </summary>
        public int PageLoads
        {
            get { return Scripts(Activity.webview).Count(s => s == "naSetApiKey(\"YOUR_API_KEY\")"); }
        }

        public bool PageGot(string script)
        {
            lock (Activity.webview.Scripts)
                return Activity.webview.Scripts.Contains(script);
        }

        public WebviewActivity Activity
        {
            get { return Launcher.Program.Activity; }
        }

        public static void Eventually(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(20);
            Assert.True(condition());
        }

        public void Dispose()
        {
            Servers.Dispose();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
