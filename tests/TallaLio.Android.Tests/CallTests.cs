/*
 * Drives the softphone's call flow end to end through xUnit. Each test feeds in what the JsSIP
 * page would report (app.Sip), what the web app page would call (app.Page) and launcher commands
 * (taps, background and front, proximity, bluetooth). It then polls the activity's views, Android
 * services and the scripts the pages received until the expected state appears. All tests share
 * the one AppFixture of the "app" collection, so xUnit runs them one after another against the
 * same activity and pages. Because those script lists keep growing across tests, counts are taken
 * before an action and compared after it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Hardware;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Widget;
using Stubs;
using Xunit;

namespace TallaLio.Android.Tests
{
    [Collection("app")]
    public class CallTests
    {
        /// <summary>
        /// An SDP offer with one audio section and one video section, each with an msid for the
        /// remote stream; Established passes it JSON-encoded, so the \r\n breaks travel as escapes
        /// inside one JSON string.
        /// </summary>
        public const string Offer = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=audio 4000 UDP/TLS/RTP/SAVPF 111\r\na=mid:0\r\na=msid:remote remote-audio\r\nm=video 4002 UDP/TLS/RTP/SAVPF 96\r\na=mid:1\r\na=msid:remote-cam remote-video\r\n";
        private readonly AppFixture app;
        private readonly WebviewActivity activity;

        /// <summary>
        /// xUnit builds a new CallTests for every test, so ReadyForCalls runs before each one: it
        /// ends any call a previous test left open and waits for the Terminated state and for the
        /// peer connection to be gone.
        /// </summary>
        public CallTests(AppFixture app)
        {
            this.app = app;
            app.ReadyForCalls();
            activity = app.Activity;
        }

        private T View<T>(int id) where T : global::Android.Views.View
        {
            return activity.BaseView.FindViewById<T>(id);
        }

        private AudioManager Audio
        {
            get { return (AudioManager)activity.GetSystemService(Context.AudioService); }
        }

        /// <summary>
        /// The call notification is posted with no tag under CallHandler.NotificationSoftphoneCall;
        /// null means none is in the tray.
        /// </summary>
        private Notification CallNotification()
        {
            return app.Posted(null, CallHandler.NotificationSoftphoneCall);
        }

        /// <summary>
        /// Brings a call to the established state the way the JsSIP page reports it: the scripted
        /// CallActive() answer turns true, the incoming event and relayed offer come before the
        /// answer tap, and the established event follows it; the wait on the subtitle holds the
        /// caller until the call screen shows the change.
        /// </summary>
        private void Established()
        {
            Launcher.Program.Execute("js CallActive() true");
            app.Sip("JsSIPEventCall incoming");
            app.Sip("RelaySdp offer " + Newtonsoft.Json.JsonConvert.SerializeObject(Offer));
            Launcher.Program.Execute("tap answerButton");
            app.Sip("JsSIPEventCall established");
            AppFixture.Eventually(() => View<TextView>(Resource.Id.subTitle).Text == "Pågående samtal");
        }

        [Fact]
        public void RegistrationFollowsThePageAndTheActivity()
        {
            // The SIP page reads back the account stored in preferences by the softphone set-up,
            // and is then asked to register.
            Assert.Equal(Xamarin.Essentials.Preferences.Get("webrtc_account_json", ""), app.Sip("GetNativeValue getSipAccount"));
            AppFixture.Eventually(() => app.SipPageGot("Register()"));

            // Registration changes reported by the SIP page are passed on to the web app page as
            // naSetRegistered calls.
            app.Sip("JsSIPEventRegistered true");
            AppFixture.Eventually(() => app.PageGot("naSetRegistered(true)"));
            app.Sip("JsSIPEventRegistered false");
            AppFixture.Eventually(() => app.PageGot("naSetRegistered(false)"));

            var power = (PowerManager)activity.GetSystemService(Context.PowerService);
            // Last takes the newest of the locks with this tag.
            var partial = power.Locks.Last(l => l.Tag == "partial wake lock");
            activity.webRtcClient.StartCapture();
            // With registration and video reported active and the camera capturing, going to the
            // background must unregister, hold the partial wake lock and stop the camera.
            Launcher.Program.Execute("js Registered() true");
            Launcher.Program.Execute("js CallHasVideo() true");
            try
            {
                Launcher.Program.Execute("background");
                AppFixture.Eventually(() => app.SipPageGot("Unregister()") && partial.IsHeld && !Xam.WebRtc.Android.CameraCapturer.Last.Capturing);
            }
            finally
            {
                // The scripted answers are put back even when the wait fails, since the same page
                // serves every later test in the collection.
                Launcher.Program.Execute("js Registered() false");
                Launcher.Program.Execute("js CallHasVideo() false");
            }

            // An unrelated notification is posted so the empty-tray check below shows that coming
            // to the front clears the whole tray, not just the call notification.
            app.Tray.Notify(7, new Notification());
            int registers = app.SipPageCount("Register()");
            Launcher.Program.Execute("front");
            AppFixture.Eventually(() => app.SipPageCount("Register()") > registers && !partial.IsHeld);
            lock (app.Tray.Posted)
                Assert.Empty(app.Tray.Posted);
        }

        [Fact]
        public void IncomingCallRingsShowsAndIsAnsweredOrDeclined()
        {
            // The system setting allows vibration while ringing; the count is read first so new
            // vibrations can be told from earlier ones.
            global::Android.Provider.Settings.System.Values["vibrate_when_ringing"] = 1;
            var vibrator = (Vibrator)activity.GetSystemService(Context.VibratorService);
            int vibrations = vibrator.Vibrations;
            // The call comes in while the activity is in the background and must bring it back to
            // the front, with the call screen replacing the web view.
            Launcher.Program.Execute("background");
            AppFixture.Eventually(() => !activity.IsResumed);

            Launcher.Program.Execute("js CallActive() true");
            app.Sip("JsSIPEventCall incoming");
            AppFixture.Eventually(() => activity.IsResumed);
            AppFixture.Eventually(() => View<LinearLayout>(Resource.Id.callScreen).Visibility == ViewStates.Visible && activity.webview.Visibility == ViewStates.Gone);
            AppFixture.Eventually(() => View<TextView>(Resource.Id.callStatus).Text == "Inkommande samtal" && View<LinearLayout>(Resource.Id.CallBar).Visibility == ViewStates.Visible);
            Assert.NotNull(Ringtone.Playing);
            AppFixture.Eventually(() => vibrator.Vibrations > vibrations);
            Assert.Equal("Inkommande samtal", CallNotification().Title);
            Assert.Equal(new[] { "Svara", "Avvisa" }, CallNotification().Actions.Select(a => a.Title));
            AppFixture.Eventually(() => View<LinearLayout>(Resource.Id.answerWrapper).Visibility == ViewStates.Visible);

            // Closed, the call screen comes back from the top bar and from the notification.
            var callScreen = View<LinearLayout>(Resource.Id.callScreen);
            // Closing hides only the call screen; tapping the call bar or the notification body
            // (the ":id" form of tap) shows it again.
            Launcher.Program.Execute("tap closeButton");
            AppFixture.Eventually(() => callScreen.Visibility == ViewStates.Gone);
            Launcher.Program.Execute("tap CallBar");
            AppFixture.Eventually(() => callScreen.Visibility == ViewStates.Visible);
            Launcher.Program.Execute("tap closeButton");
            AppFixture.Eventually(() => callScreen.Visibility == ViewStates.Gone);
            Launcher.Program.Execute("tap :" + CallHandler.NotificationSoftphoneCall);
            AppFixture.Eventually(() => callScreen.Visibility == ViewStates.Visible);

            // Answering sends AnswerCall() to the SIP page and stops the ringtone.
            Launcher.Program.Execute("tap answerButton");
            AppFixture.Eventually(() => app.SipPageGot("AnswerCall()"));
            Assert.Null(Ringtone.Playing);

            // The notification's actions are tapped as ":id:title". The hangup button must push
            // the HangupCall() count past the decline that came before it, hence hangups + 1.
            int hangups = app.SipPageCount("HangupCall()");
            Launcher.Program.Execute("tap :" + CallHandler.NotificationSoftphoneCall + ":Avvisa");
            AppFixture.Eventually(() => app.SipPageCount("HangupCall()") > hangups);
            int answers = app.SipPageCount("AnswerCall()");
            Launcher.Program.Execute("tap :" + CallHandler.NotificationSoftphoneCall + ":Svara");
            AppFixture.Eventually(() => app.SipPageCount("AnswerCall()") > answers);
            Launcher.Program.Execute("tap hangupButton");
            AppFixture.Eventually(() => app.SipPageCount("HangupCall()") > hangups + 1);
            // The closed event ends the call, while CallActive() keeps answering true until the
            // next test's ReadyForCalls.
            app.Sip("JsSIPEventCall closed");

            // A push that asked for the answer answers at once.
            activity.callHandler.SetPendingAutoAnswer();
            answers = app.SipPageCount("AnswerCall()");
            app.Sip("JsSIPEventCall incoming");
            AppFixture.Eventually(() => app.SipPageCount("AnswerCall()") > answers);
            Assert.False(activity.callHandler.PendingAutoAnswer);
        }

        [Fact]
        public void DialStartsACallOrShowsTheRunningOne()
        {
            // A dial from the web app page becomes a StartCall with that number on the SIP page.
            app.Page("Dial 0701234567");
            AppFixture.Eventually(() => app.SipPageGot("StartCall(\"0701234567\")"));
            app.Sip("JsSIPEventCall outgoing");
            // An outgoing call shows its status and the call bar but keeps the call screen hidden,
            // so the launcher will not tap its hangup button and answers "not on screen".
            AppFixture.Eventually(() => View<TextView>(Resource.Id.callStatus).Text == "Startar samtal..." && View<LinearLayout>(Resource.Id.CallBar).Visibility == ViewStates.Visible);
            Assert.Equal(ViewStates.Gone, View<LinearLayout>(Resource.Id.callScreen).Visibility);
            Assert.Equal("not on screen", Launcher.Program.Execute("tap hangupButton"));

            // Dialling while a call runs only shows the call screen: the count of StartCall
            // scripts must not change.
            int calls = AppFixture.Scripts(activity.jsSIPwebview).Count(s => s.StartsWith("StartCall("));
            app.Page("Dial 0707654321");
            AppFixture.Eventually(() => View<LinearLayout>(Resource.Id.callScreen).Visibility == ViewStates.Visible);
            Assert.Equal(calls, AppFixture.Scripts(activity.jsSIPwebview).Count(s => s.StartsWith("StartCall(")));
        }

        [Fact]
        public void EstablishedCallTicksMutesRoutesAndFollowsTheProximitySensor()
        {
            // The speaker is on before the call, so the output button's first tap turns it off and
            // the far proximity reading has a speaker state to restore.
            Audio.SpeakerphoneOn = true;
            Established();
            string shown = null;
            // Waits until the duration shows under ten seconds and the call time field shows the
            // same text; shown keeps the text read inside the lambda.
            AppFixture.Eventually(() => (shown = View<TextView>(Resource.Id.duration).Text).StartsWith("00:0") && View<TextView>(Resource.Id.callTime).Text == shown);
            // Read ten times a second, the duration shows each second once, in order.
            var seen = new List<string> { shown };
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 3500)
            {
                string text = View<TextView>(Resource.Id.duration).Text;
                if (text != seen.Last())
                    seen.Add(text);
                Thread.Sleep(100);
            }
            // Each "mm:ss" text becomes seconds, e.g. "01:05" gives 1*60+5 = 65. Over 3.5 seconds
            // at least three values must appear, and Range(first, count) requires steps of one,
            // e.g. 4, 5, 6, 7, so a skipped or repeated second fails.
            int[] seconds = seen.Select(t => int.Parse(t.Substring(0, 2)) * 60 + int.Parse(t.Substring(3))).ToArray();
            Assert.True(seconds.Length >= 3, string.Join(" ", seen));
            Assert.Equal(Enumerable.Range(seconds[0], seconds.Length), seconds);
            // Once established, the call notification offers a single action.
            Assert.Equal("Pågående samtal", CallNotification().Title);
            Assert.Equal(new[] { "Avsluta" }, CallNotification().Actions.Select(a => a.Title));

            Launcher.Program.Execute("tap micButton");
            Assert.False(activity.webRtcClient.MicrophoneIsEnabled());
            Launcher.Program.Execute("tap micButton");
            Assert.True(activity.webRtcClient.MicrophoneIsEnabled());

            // The output button switches between speaker and earpiece; after the switch to
            // earpiece the button shows the speaker icon.
            Launcher.Program.Execute("tap outputButton");
            Assert.False(Audio.SpeakerphoneOn);
            AppFixture.Eventually(() => View<ImageButton>(Resource.Id.outputButton).ImageResource == Resource.Drawable.ic_speaker_white_48dp);
            Launcher.Program.Execute("tap outputButton");
            Assert.True(Audio.SpeakerphoneOn);

            // A proximity reading of 0 counts as near and turns the speaker and the keep-screen-on
            // flag off; 5 counts as far and restores both.
            Launcher.Program.Execute("proximity 0");
            AppFixture.Eventually(() => !Audio.SpeakerphoneOn && !activity.Window.Flags.HasFlag(WindowManagerFlags.KeepScreenOn));
            Launcher.Program.Execute("proximity 5");
            AppFixture.Eventually(() => Audio.SpeakerphoneOn && activity.Window.Flags.HasFlag(WindowManagerFlags.KeepScreenOn));
        }

        [Fact]
        public void BluetoothHeadsetTakesTheCallAndTheDeviceButtonToggles()
        {
            // The headset is turned off in finally, so a failed assertion does not leave it
            // connected for later tests sharing the app.
            Launcher.Program.Execute("bluetooth on");
            try
            {
                Established();
                // With a headset the established call goes to Bluetooth SCO instead of the
                // speaker, and the device row is shown.
                AppFixture.Eventually(() => Audio.BluetoothScoOn && !Audio.SpeakerphoneOn);
                AppFixture.Eventually(() => View<LinearLayout>(Resource.Id.btWrapper).Visibility == ViewStates.Visible);

                // The device button toggles between SCO and the phone speaker, and its label names
                // the route now in use.
                Launcher.Program.Execute("tap deviceButton");
                Assert.False(Audio.BluetoothScoOn);
                Assert.True(Audio.SpeakerphoneOn);
                Assert.Equal("Telefonhögtalare", View<TextView>(Resource.Id.deviceButtonText).Text);
                Launcher.Program.Execute("tap deviceButton");
                Assert.True(Audio.BluetoothScoOn);
                Assert.Equal("Bluetooth", View<TextView>(Resource.Id.deviceButtonText).Text);

                // Closing the call releases SCO while the headset is still on.
                app.Sip("JsSIPEventCall closed");
                AppFixture.Eventually(() => !Audio.BluetoothScoOn);
            }
            finally
            {
                Launcher.Program.Execute("bluetooth off");
            }
        }

        [Fact]
        public void ClosedCallResetsEverythingAndReportsStats()
        {
            // The page's sendCallStats value makes a closed call report its statistics as a Sentry
            // event, which the fixture's DSN sends to the StubServers store endpoint.
            app.Page("SetNativeValue {\"key\":\"sendCallStats\",\"value\":\"YES\"}");
            Established();
            var sensors = (SensorManager)activity.GetSystemService(Context.SensorService);
            // A sensor listener shows the proximity sensor is watched during the call; the sleep
            // lets the call run over a second before it closes.
            AppFixture.Eventually(() => sensors.Listeners.Count > 0);
            Thread.Sleep(1100);

            // After the close all call state must be back to idle: views, notification, ringtone,
            // sensor listener, audio mode and call state, and the web app page gets a
            // visibilitychange trigger.
            Launcher.Program.Execute("js CallActive() false");
            app.Sip("JsSIPEventCall closed");
            AppFixture.Eventually(() => View<LinearLayout>(Resource.Id.callScreen).Visibility == ViewStates.Gone && View<LinearLayout>(Resource.Id.CallBar).Visibility == ViewStates.Gone);
            Assert.Equal(ViewStates.Visible, activity.webview.Visibility);
            Assert.Null(CallNotification());
            Assert.Null(Ringtone.Playing);
            Assert.Empty(sensors.Listeners);
            Assert.Equal(Mode.Normal, Audio.Mode);
            Assert.Equal(SoftphoneCallState.Terminated, activity.callHandler.GetCurrentCallState());
            AppFixture.Eventually(() => app.PageGot("$(document).trigger('visibilitychange', '');"));
            // SentryEvents is locked because StubServers adds to it from thread pool threads; the
            // event must name the close, the connect time and the outbound video stats.
            AppFixture.Eventually(() =>
            {
                lock (app.Servers.SentryEvents)
                    return app.Servers.SentryEvents.Any(e => e.Contains("CALL_CLOSED") && e.Contains("Connected at:") && e.Contains("RTCOutboundRTPVideoStream"));
            });
        }
    }
}
