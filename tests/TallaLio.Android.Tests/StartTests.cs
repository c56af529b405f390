/*
 * Runs end-to-end start-up checks on the shared app fixture: the launched activity and its
 * injected page scripts, provisioning with an unknown app identifier, a restart from a link in a
 * separate launcher process, and errors that reach the SentryEvents list kept by the fixture's
 * servers. All tests here use one activity, so a test that changes its state restores it in a
 * finally block. Page loads, provisioning replies and error reports arrive asynchronously, so
 * results are awaited with AppFixture.Eventually rather than checked at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Stubs;
using TallaLio.Common;
using Xunit;

namespace TallaLio.Android.Tests
{
    /// <summary>
    /// Classes in the "app" collection share one AppFixture, and xUnit does not run them in
    /// parallel with each other.
    /// </summary>
    [Collection("app")]
    public class StartTests
    {
        private readonly AppFixture app;

        public StartTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void LauncherProvisionsAndShowsTheWebAppWithItsScripts()
        {
            var activity = app.Activity;
            // The base view must be the content view and carry the wrapper id, and the webview
            // must be the first child of the inner layout.
            Assert.Same(activity.BaseView, activity.ContentView);
            Assert.Equal(Resource.Id.webviewwrapper, activity.BaseView.Id);
            Assert.Same(activity.webview, activity.FindViewById<global::Android.Widget.LinearLayout>(Resource.Id.inside_webviewwrapper).GetChildAt(0));
            // The first launch's clipboard gave the invite hash.
            Assert.Equal(app.Servers.BaseUrl + "/webapp/?app=tallalio&ih=firstlaunch", app.StartUrl);
            Assert.Contains("Signed in as webuser", activity.webview.Content);

            // The app's files stay in its data folder.
            string uuid = File.ReadAllText(Path.Combine(Host.DataDir, "files", "baresip", "uuid"));
            string token = Firebase.Iid.FirebaseInstanceId.Instance.Token;
            // The push token and UUID are read back here so the expected script calls match what
            // the app actually injected.
            string[] expected =
            {
                "clientapp.GetWebVersion(typeof webVersion !== 'undefined' ? webVersion : \"undefined\")",
                "naSetApiKey(\"YOUR_API_KEY\")",
                "naSetPushToken(\"" + token + "\")",
                "naSetUUID(\"" + uuid + "\")",
                "naSetAppInfo(\"com.brilanor.tallalio\",\"1\",\"android\",\"False\",\"13\")"
            };
            // Order is not checked; the condition holds once every one of these calls has been
            // seen by the page.
            AppFixture.Eventually(() => expected.All(app.PageGot));
        }

        [Fact]
        public void UnknownAppidentifierGetsTheServersErrorAndNoLoad()
        {
            string message = null;
            var provisioning = new Provisioning();
            provisioning.ProvisioningDone += m => message = m;
            provisioning.GetProvis("unknown.app", "YOUR_API_KEY", false);
            // ProvisioningDone fires later with the server's message, and Url stays empty after
            // the failure.
            AppFixture.Eventually(() => message != null);
            Assert.Equal("Unknown appidentifier or apikey", message);
            Assert.Equal("", provisioning.Url);

            var activity = app.Activity;
            string loaded = activity.webview.Url;
            string known = activity.appidentifier;
            try
            {
                activity.appidentifier = "unknown.app";
                activity.NewProvisioning();
                // The no-load timer starts as soon as provisioning begins.
                Assert.True(activity.webviewloadtimer.Enabled);
                // The empty URL stops the no-load timer and loads nothing.
                AppFixture.Eventually(() => !activity.webviewloadtimer.Enabled);
                Assert.Equal("", WebviewActivity.GetProvisUrl());
                // The webview keeps whatever URL it had before.
                Assert.Equal(loaded, activity.webview.Url);
            }
            finally
            {
                // Restored so later tests on the shared activity provision with the known
                // identifier.
                activity.appidentifier = known;
            }
        }

        [Fact]
        public void RestartFromALinkLoadsItsInviteAndErrorReportsNameTheStoredAccount()
        {
            app.ConfigureSoftphone();
            // The launcher starts the app again from a link, on a copy of its data folder.
            string data = Path.Combine(Path.GetTempPath(), "tallalio-tests-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(Host.DataDir, "*", SearchOption.AllDirectories))
            {
                // GetRelativePath keeps the subfolder layout in the copy.
                string copy = Path.Combine(data, Path.GetRelativePath(Host.DataDir, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // The launcher gets its data folder and a link command, and standard input and output
            // are redirected so the test can send commands and read its log lines.
            var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Launcher.dll"), data, "link tallalio://join?invite_h=restart" }) { RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var launcher = Process.Start(start))
            {
                bool invited = false;
                // The flag is set once a log line reports the invite URL with ih=restart; "|="
                // keeps it true, and the null Data at end of output gives false through "== true".
                launcher.OutputDataReceived += (sender, e) => invited |= e.Data?.StartsWith("finished loading url:" + app.Servers.BaseUrl + "/webapp/?app=tallalio&ih=restart") == true;
                launcher.BeginOutputReadLine();
                AppFixture.Eventually(() => invited);
                // Switching to webrtc makes the error report name the stored WebRTC account.
                launcher.StandardInput.WriteLine("page SetPreferredSoftphoneType webrtc");
                // Again until the JsSIP page is there to take the call.
                AppFixture.Eventually(() =>
                {
                    // Sent again on every poll because an early command can arrive before the
                    // JsSIP page exists; the pause gives the report time to arrive, and the list
                    // is read under its lock.
                    launcher.StandardInput.WriteLine("sip RelayConfBridgeInfo \"{bad\" []");
                    Thread.Sleep(300);
                    lock (app.Servers.SentryEvents)
                        return app.Servers.SentryEvents.Any(e => e.Contains("Exception in RelayConfBridgeInfo") && e.Contains("\"100@pbx.example:8089 (WebRTC)\""));
                });
                // The launcher must exit within ten seconds of "quit", or the assertion fails.
                launcher.StandardInput.WriteLine("quit");
                Assert.True(launcher.WaitForExit(10000));
            }
        }

        [Fact]
        public void LoggedErrorReachesTheSentryStore()
        {
            // Bridge info that is not JSON: the exception goes to Logging.Error.
            app.Activity.jsSIPjsinterface.RelayConfBridgeInfo("{bad", "[]");
            AppFixture.Eventually(() =>
            {
                // The stored event must carry the error level as well as the exception text.
                lock (app.Servers.SentryEvents)
                    return app.Servers.SentryEvents.Any(e => e.Contains("Exception in RelayConfBridgeInfo") && e.Contains("\"level\":\"error\""));
            });
        }
    }
}
