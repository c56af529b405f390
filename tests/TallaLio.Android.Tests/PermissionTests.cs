/*
 * Checks how the app reports and asks for camera, microphone and notification permissions to the
 * page. Status parses the page's reply to GetMissingRequiredPermissions. The outcome depends on
 * the Host stub's grants and denial counts, on the "asked" preferences in the app's store that
 * Forget clears, and on the SDK level, which is raised back to Tiramisu in finally blocks.
 * Requests go through the page command RequestPermission, with the Host prompt answered by the
 * launcher's grant or deny, and results come back as handlePromise scripts.
 */
using System.Collections.Generic;
using Android.OS;
using AndroidX.Core.App;
using Newtonsoft.Json;
using Stubs;
using Xunit;

namespace TallaLio.Android.Tests
{
    [Collection("app")]
    public class PermissionTests
    {
        private const string Camera = "android.permission.CAMERA";
        private const string Microphone = "android.permission.RECORD_AUDIO";
        private const string Notifications = "android.permission.POST_NOTIFICATIONS";
        private readonly AppFixture app;

        public PermissionTests(AppFixture app)
        {
            this.app = app;
            // The fixture is shared, so grants, denial counts and any pending prompt are reset
            // before each test.
            Host.Granted.Clear();
            Host.Denials.Clear();
            Host.PendingPrompt = null;
        }

        private Dictionary<string, string> Status()
        {
            // Maps each feature name (audio, video, notifications) to the status string the app
            // reports for it.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(app.Page("GetMissingRequiredPermissions p0"));
        }

        private void Forget(string preference)
        {
            var store = Host.Store("com.brilanor.tallalio_preferences");
            // Takes the lock on the store object for the removal, so the change does not
            // interleave with other code locking that same object.
            lock (store)
                store.Remove(preference);
        }

        [Fact]
        public void UndefinedWebVersionPromptsOnceForCameraAndMicrophone()
        {
            // Clearing the asked flag leaves audio as NotAuthorized, so it can still be asked.
            Forget("askedForAudioPermission");
            Assert.Equal("NotAuthorized", Status()["audio"]);

            app.Page("GetWebVersion undefined");
            // An undefined web version makes the app ask for camera and microphone together in one
            // prompt, with request code 2.
            Assert.Equal(2, Host.PendingPrompt.Value.RequestCode);
            Assert.Equal(new[] { Camera, Microphone }, Host.PendingPrompt.Value.Permissions);
            Launcher.Program.Execute("grant");
            AppFixture.Eventually(() => Status()["audio"] == "Authorized" && Status()["video"] == "Authorized");
            // The version string is kept even when it reads "undefined".
            Assert.Equal("undefined", app.Activity.webversion);
        }

        [Fact]
        public void StatusFollowsGrantRationaleAndAskedRules()
        {
            Host.Granted.Add(Camera);
            // Denial counts stand in for the host's rationale rule, as the comments below state.
            Host.Denials[Microphone] = 1;
            Assert.Equal("Authorized", Status()["video"]);
            // Denied once: the rationale shows, so it can still be asked.
            Assert.Equal("NotAuthorized", Status()["audio"]);

            Host.Denials[Microphone] = 2;
            // After two denials with the asked flag cleared, audio still reads NotAuthorized. The
            // request below sets the flag, and the status becomes Denied.
            Forget("askedForAudioPermission");
            Assert.Equal("NotAuthorized", Status()["audio"]);
            app.Page("RequestPermission {\"promiseId\":\"p0\",\"permission\":\"audio\"}");
            // Denied for good and asked before: no prompt, and Denied.
            Assert.Null(Host.PendingPrompt);
            AppFixture.Eventually(() => Status()["audio"] == "Denied");

            Forget("askedForNotificationPermission");
            Assert.Equal("NotAuthorized", Status()["notifications"]);
            Host.Granted.Add(Notifications);
            Assert.Equal("Authorized", Status()["notifications"]);
            try
            {
                // Below Tiramisu there is no notification permission to check, so the status
                // follows the enabled setting of NotificationManagerCompat instead.
                Build.VERSION.SdkInt = BuildVersionCodes.P;
                NotificationManagerCompat.Enabled = false;
                Assert.Equal("Denied", Status()["notifications"]);
                NotificationManagerCompat.Enabled = true;
                Assert.Equal("Authorized", Status()["notifications"]);
            }
            finally
            {
                // Restored in finally, because the SDK level is static and shared with the other
                // tests.
                Build.VERSION.SdkInt = BuildVersionCodes.Tiramisu;
            }
        }

        [Fact]
        public void RequestPermissionPromptsWithItsCodeAndAnswersThePromise()
        {
            app.Page("RequestPermission {\"promiseId\":\"p1\",\"permission\":\"audio\"}");
            // Each feature uses its own request code: 101 for audio, 102 for video, 103 for
            // notifications.
            Assert.Equal(101, Host.PendingPrompt.Value.RequestCode);
            Launcher.Program.Execute("grant");
            AppFixture.Eventually(() => app.PageGot("handlePromise(\"p1\",{\"permission\":\"audio\",\"granted\":\"true\"},\"\")"));
            // Any request sets the didAskForPermissions value that the page can read back.
            Assert.Equal("true", app.Page("GetNativeValue didAskForPermissions"));

            app.Page("RequestPermission {\"promiseId\":\"p2\",\"permission\":\"video\"}");
            Assert.Equal(102, Host.PendingPrompt.Value.RequestCode);
            Launcher.Program.Execute("deny");
            AppFixture.Eventually(() => app.PageGot("handlePromise(\"p2\",{\"permission\":\"video\",\"granted\":\"false\"},\"\")"));
            // A prompt dismissed without an answer gives empty results: not granted.
            app.Page("RequestPermission {\"promiseId\":\"p5\",\"permission\":\"video\"}");
            Assert.True(Host.DismissPrompt());
            AppFixture.Eventually(() => app.PageGot("handlePromise(\"p5\",{\"permission\":\"video\",\"granted\":\"false\"},\"\")"));

            app.Page("RequestPermission {\"promiseId\":\"p3\",\"permission\":\"notifications\"}");
            Assert.Equal(103, Host.PendingPrompt.Value.RequestCode);
            Launcher.Program.Execute("grant");
            AppFixture.Eventually(() => app.PageGot("handlePromise(\"p3\",{\"permission\":\"notifications\",\"granted\":\"true\"},\"\")"));

            try
            {
                Build.VERSION.SdkInt = BuildVersionCodes.P;
                app.Page("RequestPermission {\"promiseId\":\"p4\",\"permission\":\"notifications\"}");
                // Below Tiramisu, notifications need no prompt, and the promise resolves as
                // granted at once, without waiting.
                Assert.Null(Host.PendingPrompt);
                Assert.True(app.PageGot("handlePromise(\"p4\",{\"permission\":\"notifications\",\"granted\":\"true\"},\"\")"));
            }
            finally
            {
                Build.VERSION.SdkInt = BuildVersionCodes.Tiramisu;
            }
        }
    }
}
