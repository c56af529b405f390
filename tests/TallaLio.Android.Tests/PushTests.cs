/*
 * Checks the push side of the shared activity: token registration with the push server stub, the
 * push API's replies, wake-ups for incoming calls, and message notifications. Registrations on the
 * server stub are keyed by the device uuid that the app keeps in a file under its home directory.
 * Push events and notification taps come in through launcher commands ("push", "token", "tap"),
 * and the tests read the results from the server stub, the page script log, the notification tray
 * and the wake locks. Changes to the SDK level and the wake-up flag are undone in finally, so
 * later tests see a plain launch.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Stubs;
using Xunit;

namespace TallaLio.Android.Tests
{
    [Collection("app")]
    public class PushTests
    {
        private readonly AppFixture app;
        private readonly WebviewActivity activity;

        public PushTests(AppFixture app)
        {
            this.app = app;
            app.ReadyForCalls();
            activity = app.Activity;
        }

        /// <summary>
        /// Read again on each access, so it always matches the file the app wrote.
        /// </summary>
        private string Uuid
        {
            get { return System.IO.File.ReadAllText(WebviewActivity.home + "/uuid"); }
        }

        [Fact]
        public void TokensRegisterWithThePushService()
        {
            // The registration carries the SIP account, the platform and the app variant, and each
            // field is checked against what the fixture set up.
            var registration = app.Servers.Registrations[Uuid];
            Assert.Equal(new[] { "100", "pbx.example", "pw", "android", "com.brilanor.tallalio" },
                new[] { registration["sip_user"], registration["sip_domain"], registration["sip_password"], registration["platform"], registration["variant"] });

            int enabled = AppFixture.Scripts(activity.webview).Count(s => s == "naSetPushStatus(true)");
            Launcher.Program.Execute("token token-new");
            AppFixture.Eventually(() => app.Servers.Registrations[Uuid]["token"] == "token-new");
            AppFixture.Eventually(() => AppFixture.Scripts(activity.webview).Count(s => s == "naSetPushStatus(true)") > enabled);
            // RefreshToken returns a task, so the test waits for it before polling the server
            // stub.
            Push.RefreshToken("token-refreshed").Wait();
            AppFixture.Eventually(() => app.Servers.Registrations[Uuid]["token"] == "token-refreshed");

            // A field missing: no request, and the page hears false.
            int disabled = AppFixture.Scripts(activity.webview).Count(s => s == "naSetPushStatus(false)");
            // An empty token leaves a required field missing, so no registration request goes out.
            // The page hears false, and the stored token keeps its last value.
            activity.UpdatePushToken("");
            AppFixture.Eventually(() => AppFixture.Scripts(activity.webview).Count(s => s == "naSetPushStatus(false)") > disabled);
            Assert.Equal("token-refreshed", app.Servers.Registrations[Uuid]["token"]);
            // Restores the token so the registration is complete again for later tests.
            activity.UpdatePushToken("token-refreshed");
        }

        [Fact]
        public void PushServiceCallsReadTheirReplies()
        {
            var push = activity.pushapi;
            Assert.True(push.Ping());
            Assert.True(push.ActivatePush());
            Assert.True(push.PushStatus());
            Assert.False(push.DeactivatePush());
            // Deactivating removes the registration from the server stub, so the status check that
            // follows reports false.
            Assert.False(app.Servers.Registrations.ContainsKey(Uuid));
            Assert.False(push.PushStatus());
            Assert.True(push.DeactivatePush());
            // Activating again leaves the device registered for the other tests.
            Assert.True(push.ActivatePush());
        }

        [Fact]
        public void RegisterPushWakesTheAppForTheCall()
        {
            var power = (PowerManager)activity.GetSystemService(Context.PowerService);
            // Takes the last lock with this tag, so that it is the one in use now.
            var full = power.Locks.Last(l => l.Tag == "full wake lock");
            try
            {
                Launcher.Program.Execute("push action=register");
                AppFixture.Eventually(() => app.Posted(null, CallHandler.IncomingCallServiceNotificationId) != null);
                // A register push posts the incoming-call notification, with one action, "Svara".
                Assert.Equal(new[] { "Svara" }, app.Posted(null, CallHandler.IncomingCallServiceNotificationId).Actions.Select(a => a.Title));

                // ":id" taps the notification body, while ":id:Svara" below taps its action
                // button.
                Launcher.Program.Execute("tap :" + CallHandler.IncomingCallServiceNotificationId);
                AppFixture.Eventually(() => WebviewActivity.pushWakeup && full.IsHeld);
                // A second set of locks (a new device handler) shares the held one, which is still released.
                new WakeLocks();
                // Handling the wake-up removes the call notification.
                AppFixture.Eventually(() => app.Posted(null, CallHandler.IncomingCallServiceNotificationId) == null);

                // Woken by push, the app keeps its registration when it goes to the background.
                Launcher.Program.Execute("js Registered() true");
                int unregisters = app.SipPageCount("Unregister()");
                Launcher.Program.Execute("background");
                AppFixture.Eventually(() => !full.IsHeld);
                // Going to the background releases the full wake lock but sends no Unregister(),
                // because the app was woken by push.
                Assert.Equal(unregisters, app.SipPageCount("Unregister()"));
                Launcher.Program.Execute("js Registered() false");

                Launcher.Program.Execute("push action=register");
                AppFixture.Eventually(() => app.Posted(null, CallHandler.IncomingCallServiceNotificationId) != null);
                Launcher.Program.Execute("tap :" + CallHandler.IncomingCallServiceNotificationId + ":Svara");
                // The action button arms an auto answer, so the next incoming call is answered
                // without a tap.
                AppFixture.Eventually(() => activity.callHandler.PendingAutoAnswer);
                int answers = app.SipPageCount("AnswerCall()");
                app.Sip("JsSIPEventCall incoming");
                AppFixture.Eventually(() => app.SipPageCount("AnswerCall()") > answers);
                app.Sip("JsSIPEventCall closed");

                // Below Tiramisu, a register push starts the activity directly, with the wake-up
                // extra, instead of posting the call notification. The relaunch before it clears
                // pushWakeup so that the check is fresh.
                Build.VERSION.SdkInt = BuildVersionCodes.P;
                Host.Launch();
                AppFixture.Eventually(() => !WebviewActivity.pushWakeup);
                Launcher.Program.Execute("push action=register");
                AppFixture.Eventually(() => WebviewActivity.pushWakeup && activity.Intent.GetStringExtra("WebviewActivityExtraData") == "wakeup!");
            }
            finally
            {
                Build.VERSION.SdkInt = BuildVersionCodes.Tiramisu;
                // Relaunching at Tiramisu clears pushWakeup, so later tests do not start in the
                // woken state.
                Host.Launch();
                AppFixture.Eventually(() => !WebviewActivity.pushWakeup);
            }
        }

        [Fact]
        public void MessagesPostNotificationsThatOpenTheMessagesPage()
        {
            Launcher.Program.Execute("push c-alert-type=new_message c-alert-body=Hej c-alert-title=Anna c-alert-tag=t1 c-alert-channelid=chat c-alert-channelname=Chatt c-alert-channeldescription=Samtal");
            // A full message push posts under its tag with the fixed id 2222 and creates its
            // channel with the name and description it gives.
            var message = app.Posted("t1", 2222);
            Assert.Equal(("chat", "Anna", "Hej"), (message.ChannelId, message.Title, message.Text));
            Assert.Equal(("Chatt", "Samtal"), (app.Tray.Channels["chat"].Name, app.Tray.Channels["chat"].Description));

            Launcher.Program.Execute("push c-alert-type=new_message c-alert-body=Igen c-alert-tag=t1 c-alert-channelid=chat");
            // The same tag and id replace the earlier notification, so its text is updated.
            Assert.Equal("Igen", app.Posted("t1", 2222).Text);
            Launcher.Program.Execute("push c-alert-type=new_message c-alert-body=Hallå");
            // Without a tag, channel or title, the push falls back to the tag "tag", the channel
            // "Meddelanden" and the title "Meddelande". It is posted beside t1, which stays.
            var defaults = app.Posted("tag", 2222);
            Assert.Equal(("Meddelanden", "Meddelande"), (defaults.ChannelId, defaults.Title));
            Assert.Equal("Meddelanden", app.Tray.Channels["Meddelanden"].Name);
            Assert.NotNull(app.Posted("t1", 2222));

            Launcher.Program.Execute("push c-alert-type=new_message c-alert-tag=t2");
            // A message push without a body posts nothing.
            Assert.Null(app.Posted("t2", 2222));

            // In a call the other notifications stay, and each still opens the page.
            Launcher.Program.Execute("js CallActive() true");
            Launcher.Program.Execute("tap t1:2222");
            AppFixture.Eventually(() => activity.Intent.Action == "OPEN_PAGE_Messages" && activity.IsResumed);
            // Only the tapped notification is removed.
            Assert.Null(app.Posted("t1", 2222));
            Launcher.Program.Execute("front");
            Launcher.Program.Execute("tap tag:2222");
            AppFixture.Eventually(() => activity.Intent.Action == "OPEN_PAGE_Messages");
            Launcher.Program.Execute("js CallActive() false");
        }
    }
}
