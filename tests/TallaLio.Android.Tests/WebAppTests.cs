/*
 * Drives the page's bridge commands through app.Page, which takes a command with its argument and
 * returns the result as text ("True", "False" or a value), then checks the native side: stored
 * preferences, push registration on the fixture servers, back-key handling, status-bar colour,
 * native values and tasks, the system chooser dialog and the log exception list. Key presses, taps
 * and typing go through Launcher.Program.Execute, and Host exposes the screen, launched intents
 * and main-thread work. Several commands answer "False" to an argument that is not valid JSON, and
 * each test restores the shared activity so later tests can use it.
 */
using System.Linq;
using Android.Graphics;
using Stubs;
using Xamarin.Essentials;
using Xunit;

namespace TallaLio.Android.Tests
{
    [Collection("app")]
    public class WebAppTests
    {
        private readonly AppFixture app;

        public WebAppTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void ConfigureNativeStartsTheSipClientAndPushRegistration()
        {
            app.ConfigureSoftphone();

            // ConfigureSoftphone leaves the WebRTC account as JSON under the webrtc_account_json
            // preference.
            Assert.Contains("\"sip_user\":\"100\"", Preferences.Get("webrtc_account_json", ""));
            string uuid = System.IO.File.ReadAllText(WebviewActivity.home + "/uuid");
            // The registration is keyed by the UUID file in the app home and must carry both the
            // SIP user and the current push token.
            AppFixture.Eventually(() => app.Servers.Registrations.TryGetValue(uuid, out var r) && r["sip_user"] == "100" && r["token"] == Firebase.Iid.FirebaseInstanceId.Instance.Token);
            AppFixture.Eventually(() => app.PageGot("naSetPushStatus(true)"));
            Assert.Equal("False", app.Page("ConfigureNative {bad"));
        }

        [Fact]
        public void BackKeyFollowsSetBackbutton()
        {
            var activity = app.Activity;
            string before = activity.webview.Url;
            // A second page gives the webview history for the back key to use.
            activity.webview.Navigate(app.Servers.BaseUrl + "/webapp/?app=tallalio&page=2");
            AppFixture.Eventually(() => activity.webview.Url.EndsWith("page=2"));

            // The flag is read from a string value; while it is "false" a back press does not
            // leave page 2.
            Assert.Equal("True", app.Page("SetBackbutton {\"enabled\":\"false\"}"));
            Launcher.Program.Execute("back");
            Assert.EndsWith("page=2", activity.webview.Url);

            Assert.Equal("True", app.Page("SetBackbutton {\"enabled\":\"true\"}"));
            Launcher.Program.Execute("back");
            Assert.Equal(before, activity.webview.Url);
            // Once history is empty, one more back press finishes the activity instead of
            // navigating.
            while (activity.webview.CanGoBack())
                Launcher.Program.Execute("back");
            Assert.False(activity.IsFinishing);
            Launcher.Program.Execute("back");
            Assert.True(activity.IsFinishing);
            // Relaunched so later tests in the collection find a live activity.
            Host.Launch();
            AppFixture.Eventually(() => !activity.IsFinishing);

            Assert.Equal("False", app.Page("SetBackbutton not-json"));
        }

        [Fact]
        public void StatusBarColourIsKeptAndPaintedOutsideCalls()
        {
            var activity = app.Activity;
            Assert.Equal("True", app.Page("SetAndroidStatusBar #112233"));
            // The colour prints in #aarrggbb form, so #112233 is expected as #ff112233.
            AppFixture.Eventually(() => activity.Window.StatusBarColor.ToString() == "#ff112233");

            // During a call the new colour is only stored; the empty main-thread action waits for
            // queued UI work before the window is checked, and it still shows #2ac945.
            activity.SetStatusBarColor(activity.activeCallStatusBarColor);
            Assert.Equal("True", app.Page("SetAndroidStatusBar #445566"));
            AppFixture.Eventually(() => activity.statusBarColor == "#445566");
            Host.RunOnMainAndWait(() => { });
            Assert.Equal(Color.ParseColor("#2ac945"), activity.Window.StatusBarColor);

            // After the call the stored colour comes back.
            activity.SetStatusBarColor(null);
            // Clearing the call colour paints the stored #445566 again.
            AppFixture.Eventually(() => activity.Window.StatusBarColor.ToString() == "#ff445566");

            // An empty colour string is rejected.
            Assert.Equal("False", app.Page("SetAndroidStatusBar \"\""));
        }

        [Fact]
        public void NativeValuesTasksAndConfig()
        {
            Assert.Equal("YES", app.Page("GetNativeValue hasWebrtc"));
            Assert.Equal("YES", app.Page("GetNativeValue hasConferenceSupport"));
            Assert.Equal("sys1", app.Page("GetNativeValue systemChooserKey"));
            // Unknown keys answer with an empty string.
            Assert.Equal("", app.Page("GetNativeValue nosuchkey"));

            app.Page("DoNativeTask setDidShowPermissions");
            Assert.Equal("true", app.Page("GetNativeValue didShowPermissions"));

            app.Page("DoNativeTask openAppSettings");
            // The settings intent is the last entry recorded in Host.OtherApps and carries the
            // app's package as its data.
            var settings = Host.OtherApps.Last();
            Assert.Equal("android.settings.APPLICATION_DETAILS_SETTINGS", settings.Action);
            Assert.Equal("package:com.brilanor.tallalio", settings.DataString);

            // Only the sendCallStats key is persisted; any other key is ignored.
            app.Page("SetNativeValue {\"key\":\"sendCallStats\",\"value\":\"YES\"}");
            app.Page("SetNativeValue {\"key\":\"other\",\"value\":\"x\"}");
            Assert.Equal("YES", Preferences.Get("sendCallStats", ""));
            Assert.False(Preferences.ContainsKey("other"));

            Assert.Equal("True", app.Page("ConfigureNativeConfig {}"));
            // After an empty config, GetNativeConfig returns an empty string.
            Assert.Equal("", app.Page("GetNativeConfig any"));
        }

        [Fact]
        public void SystemChooserSavesANameAndProvisionsAgain()
        {
            // Finds the chooser dialog's line in the screen dump, or null once the dialog is
            // closed.
            string Shown() => Host.Screen(app.Activity).Split('\n').FirstOrDefault(l => l.StartsWith("dialog: Välj system"));
            app.Page("TriggerSystemChooser");
            AppFixture.Eventually(() => Shown() != null);
            // Tapping Avbryt closes the dialog and leaves the key unchanged.
            Launcher.Program.Execute("tap Avbryt");
            Assert.Null(Shown());
            Assert.Equal("sys1", app.Page("GetNativeValue systemChooserKey"));

            // An empty name is asked for again.
            app.Page("TriggerSystemChooser");
            AppFixture.Eventually(() => Shown() != null);
            // Typing a single space leaves the name blank, so OK keeps the dialog open.
            Launcher.Program.Execute("type  ");
            Launcher.Program.Execute("tap OK");
            AppFixture.Eventually(() => Shown() != null);
            int loads = app.PageLoads;
            // Saving sys2 and then sys1 ends on the starting key; each save must change the key
            // and cause a new page load, and the dialog is reopened for the next name.
            foreach (string name in new[] { "sys2", "sys1" })
            {
                Assert.Equal("ok", Launcher.Program.Execute("type " + name));
                Launcher.Program.Execute("tap OK");
                AppFixture.Eventually(() => app.Page("GetNativeValue systemChooserKey") == name && app.PageLoads > loads);
                loads = app.PageLoads;
                app.Page("TriggerSystemChooser");
                AppFixture.Eventually(() => Shown() != null);
            }
            // The last reopened dialog is closed so the screen is left clear.
            Launcher.Program.Execute("tap Avbryt");
        }

        [Fact]
        public void LogExceptionsAreReplacedByValidJsonOnly()
        {
            var activity = app.Activity;
            // A JSON array replaces the list, giving two entries.
            Assert.Equal("True", app.Page("PopulateLogExceptions [\"a\",\"b\"]"));
            Assert.Equal(2, activity.logexceptions.Count);
            // The literal null is accepted but keeps the current list.
            Assert.Equal("True", app.Page("PopulateLogExceptions null"));
            Assert.Equal(2, activity.logexceptions.Count);
            // A JSON string or broken JSON returns "False".
            Assert.Equal("False", app.Page("PopulateLogExceptions \"\""));
            Assert.Equal("False", app.Page("PopulateLogExceptions {bad"));
        }
    }
}
