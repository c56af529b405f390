/*
 * Drives WebRTC calls on the shared activity from the outside, using SIP-page events relayed
 * through the fixture, launcher commands (tap, rotate, drag) and direct calls on the WebRTC
 * client, then reads the scripts sent to both web views and the view tree. VideoCall takes a call
 * up to the video surface. Turn and TouchVideo bring the surface into a known orientation and
 * controls state, and Label reaches into a tile's fixed child layout. Script logs build up across
 * tests, so each check counts matching scripts before acting and waits for the count to grow.
 * Every video test ends the call with "JsSIPEventCall closed" so the next test starts from the
 * base view.
 */
using System.Linq;
using System.Threading;
using Orientation = Android.Widget.Orientation;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Stubs;
using Xunit;

namespace TallaLio.Android.Tests
{
    [Collection("app")]
    public class MediaTests
    {
        /// <summary>
        /// A conference offer with one mixed audio line and three video lines, whose msid values
        /// carry track ids t1, t2 and t3, as CRLF-terminated SDP lines.
        /// </summary>
        private const string Conference = "v=0\r\no=- 2 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n"
            + "m=audio 4000 UDP/TLS/RTP/SAVPF 111\r\na=mid:0\r\na=msid:mix mix-audio\r\n"
            + "m=video 4002 UDP/TLS/RTP/SAVPF 96\r\na=mid:1\r\na=msid:s1 t1\r\n"
            + "m=video 4004 UDP/TLS/RTP/SAVPF 96\r\na=mid:2\r\na=msid:s2 t2\r\n"
            + "m=video 4006 UDP/TLS/RTP/SAVPF 96\r\na=mid:3\r\na=msid:s3 t3\r\n";
        /// <summary>
        /// Bridge state for conference conf1. c0 is the local caller, c1 (track t1, muted, name
        /// containing ***) and c2 (track t2, empty name) have video, and c4 has no track, so it is
        /// audio only.
        /// </summary>
        private const string BridgeInfo = "{\"type\":\"ConfbridgeInfo\",\"bridge\":{\"id\":\"b1\",\"name\":\"conf1\",\"video_mode\":\"sfu\",\"video_source_id\":\"\"},\"channels\":["
            + "{\"id\":\"c0\",\"name\":\"PJSIP/100-01\",\"track_id\":\"\",\"muted\":false,\"caller\":{\"name\":\"Me\",\"number\":\"100\"}},"
            + "{\"id\":\"c1\",\"name\":\"PJSIP/201-01\",\"track_id\":\"t1\",\"muted\":true,\"caller\":{\"name\":\"Anna *** Sales\",\"number\":\"201\"}},"
            + "{\"id\":\"c2\",\"name\":\"PJSIP/202-01\",\"track_id\":\"t2\",\"muted\":false,\"caller\":{\"name\":\"\",\"number\":\"202\"}},"
            + "{\"id\":\"c4\",\"name\":\"PJSIP/204-01\",\"track_id\":\"\",\"muted\":false,\"caller\":{\"name\":\"Audio\",\"number\":\"204\"}}]}";
        /// <summary>
        /// Maps tracks t1 and t2 to channels c1 and c2. Track t3 from the offer has no channel
        /// here.
        /// </summary>
        private const string SdpParts = "[{\"track_id\":\"t1\",\"channel_id\":\"c1\",\"is_initial_track\":true},{\"track_id\":\"t2\",\"channel_id\":\"c2\",\"is_initial_track\":true}]";
        private readonly AppFixture app;
        private readonly WebviewActivity activity;

        /// <summary>
        /// xUnit builds a new instance for each test, so ReadyForCalls runs before every test, and
        /// the activity is read only after it.
        /// </summary>
        public MediaTests(AppFixture app)
        {
            this.app = app;
            app.ReadyForCalls();
            activity = app.Activity;
        }

        private string Execute(string command)
        {
            return Launcher.Program.Execute(command);
        }

        /// <summary>
        /// The order matters: the page flags and the incoming event come first, the offer is
        /// relayed before the answer tap so there is a description to answer, and "established"
        /// makes the app switch to the video surface. The offer is JSON-quoted so its CRLFs survive
        /// as one argument.
        /// </summary>
        private void VideoCall(string offer)
        {
            Execute("js CallActive() true");
            Execute("js CallHasVideo() true");
            app.Sip("JsSIPEventCall incoming");
            app.Sip("RelaySdp offer " + JsonConvert.SerializeObject(offer));
            Execute("tap answerButton");
            app.Sip("JsSIPEventCall established");
            AppFixture.Eventually(() => activity.ContentView == activity.videoViewWebRtc);
        }

        /// <summary>
        /// The device turns to that orientation (the launcher's rotate), the self view's video
        /// 640x480.
        /// </summary>
        private void Turn(string orientation)
        {
            // The measured size is set again before every rotate attempt, because the self view's
            // placement is computed from it.
            activity.videoViewWebRtc.localView.MeasuredWidth = 640;
            activity.videoViewWebRtc.localView.MeasuredHeight = 480;
            // rotate reports the orientation it leaves the device in, so it is repeated until that
            // equals the one asked for.
            if (Execute("rotate") != orientation)
                Turn(orientation);
        }

        /// <summary>
        /// A tap on the video, again until it is taken (taps are swallowed while the self view
        /// snaps to its corner).
        /// </summary>
        private void TouchVideo()
        {
            var surface = activity.videoViewWebRtc;
            // Eventually keeps dispatching fresh Down events until one is accepted and the
            // controls are flagged to toggle.
            AppFixture.Eventually(() => surface.DispatchTouchEvent(new MotionEvent { Action = MotionEventActions.Down }) && surface.videoViewControls.shouldToggleControls);
        }

        private TextView Label(RelativeLayout tile)
        {
            // Assumes a fixed tile layout: the tile's first child holds the content, the content's
            // third child is the label row, and that row's first child is the name text. The mute
            // icon is the label row's second child.
            var content = (ViewGroup)tile.GetChildAt(0);
            var label = (ViewGroup)content.GetChildAt(2);
            return (TextView)label.GetChildAt(0);
        }

        [Fact]
        public void OfferIsAnsweredAfterGatheringAndTheConnectionStateReachesThePage()
        {
            // Counted before the offer, because the script log keeps the scripts of earlier calls.
            int up = AppFixture.Scripts(activity.webview).Count(s => s == "naCallStateChanged(true)");
            int answers = AppFixture.Scripts(activity.jsSIPwebview).Count(s => s.StartsWith("naSendSessionDescription(\"Answer\""));
            app.Sip("RelaySdp offer " + JsonConvert.SerializeObject(CallTests.Offer));
            AppFixture.Eventually(() => AppFixture.Scripts(activity.jsSIPwebview).Count(s => s.StartsWith("naSendSessionDescription(\"Answer\"")) > answers);
            var scripts = AppFixture.Scripts(activity.jsSIPwebview).ToList();
            string answer = scripts.Last(s => s.StartsWith("naSendSessionDescription(\"Answer\""));
            // The SDP reaches the SIP page inside a script, where the space after "m=audio"
            // appears as a backslash and a space, so the check expects port 9 in that form.
            Assert.Contains(@"m=audio\ 9", answer);
            Assert.Contains(@"a=msid:", answer);
            Assert.Contains(@"a=candidate:", answer);
            // The answer must come after ICE gathering has completed, which is why it already
            // carries a=candidate lines.
            Assert.True(scripts.LastIndexOf("naIceGatheringStateChange(\"gathering\")") < scripts.LastIndexOf("naIceGatheringStateChange(\"complete\")"));
            Assert.True(scripts.LastIndexOf("naIceGatheringStateChange(\"complete\")") < scripts.LastIndexOf(answer));
            AppFixture.Eventually(() => AppFixture.Scripts(activity.webview).Count(s => s == "naCallStateChanged(true)") > up);

            // A re-offer on the gathered connection is answered once, at once.
            app.Sip("RelaySdp offer " + JsonConvert.SerializeObject(CallTests.Offer));
            // The first offer gave one answer and the re-offer gives exactly one more. The short
            // sleep and the recheck rule out a second, late answer.
            AppFixture.Eventually(() => AppFixture.Scripts(activity.jsSIPwebview).Count(s => s.StartsWith("naSendSessionDescription(\"Answer\"")) == answers + 2);
            Thread.Sleep(300);
            Assert.Equal(answers + 2, AppFixture.Scripts(activity.jsSIPwebview).Count(s => s.StartsWith("naSendSessionDescription(\"Answer\"")));

            string stats = null;
            // GetStats delivers its report through the callback, so the test polls the captured
            // variable.
            activity.webRtcClient.GetStats(s => stats = s);
            AppFixture.Eventually(() => stats != null);
            Assert.Contains("RTCOutboundRTPVideoStream", stats);
            Assert.Contains("RTCInboundRTPVideoStream", stats);
            // The offer is video only, so the report has inbound and outbound video stream entries
            // and no audio stream entry.
            Assert.DoesNotContain("AudioStream", stats);

            int down = AppFixture.Scripts(activity.webview).Count(s => s == "naCallStateChanged(false)");
            activity.webRtcClient.Disconnect();
            AppFixture.Eventually(() => AppFixture.Scripts(activity.webview).Count(s => s == "naCallStateChanged(false)") > down);
            stats = null;
            activity.webRtcClient.GetStats(s => stats = s);
            // Checked without waiting: once disconnected, GetStats hands back an empty string at
            // once.
            Assert.Equal("", stats);

            // An offer of our own, then the remote answer.
            int offers = AppFixture.Scripts(activity.jsSIPwebview).Count(s => s.StartsWith("naSendSessionDescription(\"Offer\""));
            app.Sip("MakeOffer");
            AppFixture.Eventually(() => AppFixture.Scripts(activity.jsSIPwebview).Count(s => s.StartsWith("naSendSessionDescription(\"Offer\"")) > offers);
            up = AppFixture.Scripts(activity.webview).Count(s => s == "naCallStateChanged(true)");
            // The same SDP text serves as the remote answer to the app's own offer, and applying
            // it brings the call state up again.
            app.Sip("RelaySdp answer " + JsonConvert.SerializeObject(CallTests.Offer));
            AppFixture.Eventually(() => AppFixture.Scripts(activity.webview).Count(s => s == "naCallStateChanged(true)") > up);
            activity.webRtcClient.Disconnect();

            // Text that is no session description is refused: no answer, and the call stays down.
            Thread.Sleep(100);
            up = AppFixture.Scripts(activity.webview).Count(s => s == "naCallStateChanged(true)");
            answers = AppFixture.Scripts(activity.jsSIPwebview).Count(s => s.StartsWith("naSendSessionDescription("));
            app.Sip("RelaySdp offer \"hello, no sdp here\"");
            Thread.Sleep(500);
            Assert.Equal(answers, AppFixture.Scripts(activity.jsSIPwebview).Count(s => s.StartsWith("naSendSessionDescription(")));
            Assert.Equal(up, AppFixture.Scripts(activity.webview).Count(s => s == "naCallStateChanged(true)"));
        }

        [Fact]
        public void VideoCallShowsTheVideoViewWithItsControls()
        {
            VideoCall(CallTests.Offer);
            // The video surface sets the window to fullscreen.
            AppFixture.Eventually(() => activity.Window.Flags.HasFlag(WindowManagerFlags.Fullscreen));

            // A touch shows the overlay; six seconds later it hides again.
            TouchVideo();
            AppFixture.Eventually(() => activity.FindViewById(Resource.Id.videoview) != null);
            AppFixture.Eventually(() => activity.FindViewById(Resource.Id.videoview) == null, 10);
            // Once the overlay has hidden, the close button has left the view tree, so the
            // launcher reports it as not on screen instead of tapping it.
            Assert.Equal("not on screen", Execute("tap close_video_view"));
            TouchVideo();
            AppFixture.Eventually(() => activity.FindViewById(Resource.Id.videoview) != null);
            Execute("tap close_video_view");
            // Closing the video view returns to the base view and clears fullscreen. The call bar
            // stays visible, so the next tap can reopen the video.
            AppFixture.Eventually(() => activity.ContentView == activity.BaseView && !activity.Window.Flags.HasFlag(WindowManagerFlags.Fullscreen));
            AppFixture.Eventually(() => activity.BaseView.FindViewById(Resource.Id.CallBar).Visibility == ViewStates.Visible);
            Execute("tap CallBar");
            AppFixture.Eventually(() => activity.ContentView == activity.videoViewWebRtc);

            Execute("tap toggle_camera");
            // The camera and microphone toggles take effect at once, so their state and icons are
            // checked right after the tap without waiting.
            Assert.False(activity.webRtcClient.CameraIsEnabled());
            Assert.Equal(Resource.Drawable.ic_video_off_24dp, activity.FindViewById<ImageButton>(Resource.Id.toggle_camera).ImageResource);
            Execute("tap toggle_camera");
            Assert.True(activity.webRtcClient.CameraIsEnabled());
            Execute("tap mute_microphone");
            Assert.False(activity.webRtcClient.MicrophoneIsEnabled());
            Assert.Equal(Resource.Drawable.icon_btn_mute_off_nofill_dark, activity.FindViewById<ImageButton>(Resource.Id.mute_microphone).ImageResource);
            Execute("tap mute_microphone");
            Assert.True(activity.webRtcClient.MicrophoneIsEnabled());
            bool speaker = activity.deviceHandler.SpeakerPhone;
            Execute("tap toggle_speaker");
            Assert.NotEqual(speaker, activity.deviceHandler.SpeakerPhone);

            bool front = activity.webRtcClient.cameraIsFrontCamera;
            Execute("tap open_menu");
            // Menu items are tapped by their visible text.
            Execute("tap Byt kamera");
            // Waits for both the new facing and the end of the switch, so that a switch still in
            // progress does not count as done.
            AppFixture.Eventually(() => activity.webRtcClient.cameraIsFrontCamera != front && !activity.webRtcClient.isSwitichingCamera);
            Execute("tap open_menu");
            Execute("tap Tillbaka till samtal och chatt");
            // This menu item leaves the video view and also tells the page to open the chat for
            // the call.
            AppFixture.Eventually(() => activity.ContentView == activity.BaseView && app.PageGot("naOpenChatForCall()"));

            Execute("tap CallBar");
            AppFixture.Eventually(() => activity.ContentView == activity.videoViewWebRtc);
            int hangups = app.SipPageCount("HangupCall()");
            Execute("tap call_hangup");
            // The hangup tap sends exactly one HangupCall() to the SIP page at once. The view goes
            // back to the base view only after the SIP side reports the call closed.
            Assert.Equal(hangups + 1, app.SipPageCount("HangupCall()"));
            app.Sip("JsSIPEventCall closed");
            AppFixture.Eventually(() => activity.ContentView == activity.BaseView);
        }

        [Fact]
        public void SelfViewSnapsToItsCornerAndRotationRelaysTheControls()
        {
            VideoCall(CallTests.Offer);
            Turn("portrait");
            var surface = activity.videoViewWebRtc;
            var self = surface.GetChildAt(1);
            // In portrait with a 640x480 self video, the self view starts at x 830, y 10.
            Assert.Equal((830f, 10f), (self.GetX(), self.GetY()));

            // After a drag that ends near the lower left, the launcher reports where the self view
            // settled once it snapped: left 10, top 1590.
            Assert.Equal("self view at 10 1590", Execute("drag 900 100 100 1800"));

            Turn("landscape");
            // In landscape the same corner reads as the swapped coordinates (10, 830).
            Assert.Equal((10f, 830f), (self.GetX(), self.GetY()));
            // Landscape lays the surface out side by side: the controls stack vertically, the mini
            // strip scrolls vertically, and the first control loses its padding. Portrait restores
            // each of these, with padding 7 on every side.
            Assert.Equal(Orientation.Horizontal, ((LinearLayout)surface.GetChildAt(0)).Orientation);
            Assert.Equal(Orientation.Vertical, surface.videoViewControlsV2.videoControls.Orientation);
            Assert.IsType<ScrollView>(surface.remoteMiniView.Parent);
            Assert.Equal(new[] { 0, 0, 0, 0 }, surface.videoViewControlsV2.videoControls.GetChildAt(0).Padding);

            Turn("portrait");
            Assert.Equal(Orientation.Vertical, ((LinearLayout)surface.GetChildAt(0)).Orientation);
            Assert.Equal(Orientation.Horizontal, surface.videoViewControlsV2.videoControls.Orientation);
            Assert.IsType<HorizontalScrollView>(surface.remoteMiniView.Parent);
            Assert.Equal(new[] { 7, 7, 7, 7 }, surface.videoViewControlsV2.videoControls.GetChildAt(0).Padding);
            // Closed so that the shared activity leaves the video surface before the next test.
            app.Sip("JsSIPEventCall closed");
        }

        [Fact]
        public void ConferenceTilesFollowTheBridge()
        {
            VideoCall(Conference);
            Turn("portrait");
            var grid = activity.videoViewWebRtc.remoteVideoView;
            var mini = activity.videoViewWebRtc.remoteMiniView;
            // Before any bridge info arrives, the offer's video shows as a single grid tile.
            AppFixture.Eventually(() => grid.ChildCount == 1);

            app.Sip("RelayConfBridgeInfo " + JsonConvert.SerializeObject(BridgeInfo) + " " + JsonConvert.SerializeObject(SdpParts));
            // c1 and c2 have tracks, so they become two grid tiles. Audio-only c4 goes to the mini
            // strip, and the local c0 gets no tile.
            AppFixture.Eventually(() => grid.ChildCount == 2 && mini.ChildCount == 1);
            // Running an empty action on the main thread and waiting for it lets the work queued
            // there by the relay finish before the tiles are read.
            Host.RunOnMainAndWait(() => { });
            var tiles = Enumerable.Range(0, 2).Select(i => (RelativeLayout)grid.GetChildAt(i)).ToList();
            // c2 has no name, so its number is shown, and "***" in Anna's name is shown as " - ".
            // Ordinal sorting puts the digit label first.
            Assert.Equal(new[] { "202", "Anna - Sales" }, tiles.Select(t => Label(t).Text).OrderBy(t => t, System.StringComparer.Ordinal));
            // In portrait, two tiles make one column and two rows.
            Assert.Equal((1, 2), (grid.ColumnCount, grid.RowCount));
            var cell = (GridLayout.LayoutParams)tiles[1].LayoutParameters;
            // Worked numbers: the second tile is 1080 - 2 = 1078 wide and 960 - 3 = 957 high, in
            // row 1, column 0.
            Assert.Equal((1080 - 2, 1920 / 2 - 3, 1, 0), (cell.Width, cell.Height, cell.RowSpec.Start, cell.ColumnSpec.Start));
            var anna = tiles.Single(t => Label(t).Text == "Anna - Sales");
            var annaContent = (ViewGroup)anna.GetChildAt(0);
            ImageView AnnaMic() => (ImageView)((ViewGroup)annaContent.GetChildAt(2)).GetChildAt(1);
            // c1 joined muted, so its mute icon shows.
            Assert.Equal(ViewStates.Visible, AnnaMic().Visibility);

            // Talking events are keyed by track id for video members (t1) and by channel id for
            // audio-only ones (c4). "on" shows Anna's fourth content child and colours c4's mini
            // entry.
            app.Sip("RelayConfBridgeTalking {\"t1\":\"on\",\"c4\":\"on\"}");
            AppFixture.Eventually(() => annaContent.GetChildAt(3).Visibility == ViewStates.Visible && mini.GetChildAt(0).BackgroundColor.ToString() == "#ff0088ee");
            app.Sip("RelayConfBridgeTalking {\"t1\":\"off\"}");
            AppFixture.Eventually(() => annaContent.GetChildAt(3).Visibility == ViewStates.Gone);

            // A mute list names tracks or channels. An unmute of t1 hides Anna's icon, while c0 is
            // the local channel, so its mute turns off the device microphone.
            app.Sip("RelayConfBridgeMuted [\"t1\"] false");
            AppFixture.Eventually(() => AnnaMic().Visibility == ViewStates.Gone);
            app.Sip("RelayConfBridgeMuted [\"c0\"] true");
            AppFixture.Eventually(() => !activity.webRtcClient.MicrophoneIsEnabled());
            app.Sip("RelayConfBridgeMuted [\"c0\"] false");
            AppFixture.Eventually(() => activity.webRtcClient.MicrophoneIsEnabled());

            Execute("tap mute_microphone");
            // In a conference, the mute button does more than silence the track: it asks the page
            // to send a bridge mute naming the local channel PJSIP/100-01.
            AppFixture.Eventually(() => AppFixture.Scripts(activity.webview).Any(s => s.StartsWith("naSendConfbridgeCommand(\"conf1\",\"ConfbridgeMute\",") && s.Contains("PJSIP/100-01")));
            Execute("tap mute_microphone");
            AppFixture.Eventually(() => AppFixture.Scripts(activity.webview).Any(s => s.StartsWith("naSendConfbridgeCommand(\"conf1\",\"ConfbridgeUnmute\",")));
            Execute("tap toggle_camera");
            // Turning the camera off sends a video-muted message for the local channel c0 through
            // the SIP page at once. The second tap turns it back on.
            Assert.True(app.SipPageGot("naSendVideoMutedMessage(\"true\",\"c0\")"));
            Execute("tap toggle_camera");

            app.Sip("RelayJsonMessage {\"type\":\"video_muted\",\"videoMuted\":\"true\",\"channelId\":\"c1\"}");
            // A video_muted message for c1 shows the second child of Anna's tile content.
            AppFixture.Eventually(() => annaContent.GetChildAt(1).Visibility == ViewStates.Visible);

            app.Sip("RelayJsonMessage {\"type\":\"screen_share\",\"channel_id\":\"c2\",\"screen_share\":\"true\",\"screen_share_initial_track\":\"true\"}");
            // While c2 shares its screen, only c2 stays in the grid and Anna's tile joins c4 in
            // the mini strip. Ending the share puts both back.
            AppFixture.Eventually(() => grid.ChildCount == 1 && Label((RelativeLayout)grid.GetChildAt(0)).Text == "202" && mini.ChildCount == 2);
            app.Sip("RelayJsonMessage {\"type\":\"screen_share\",\"channel_id\":\"c2\",\"screen_share\":\"false\",\"screen_share_initial_track\":\"true\"}");
            AppFixture.Eventually(() => grid.ChildCount == 2 && mini.ChildCount == 1);

            // The bridge drops Anna's video: her stream leaves the offer.
            string without = Conference.Replace("m=video 4002 UDP/TLS/RTP/SAVPF 96\r\na=mid:1\r\na=msid:s1 t1\r\n", "");
            app.Sip("RelaySdp offer " + JsonConvert.SerializeObject(without));
            AppFixture.Eventually(() => grid.ChildCount == 1 && Label((RelativeLayout)grid.GetChildAt(0)).Text == "202");

            // Sixteen tiles fill three columns and six rows.
            Host.RunOnMainAndWait(() =>
            {
                // Adds 15 empty tiles to the remaining one, making 16, on the main thread, where
                // views must be changed.
                for (int i = 1; i < 16; i++)
                    grid.AddRemoteView(new RelativeLayout(activity) { LayoutParameters = new GridLayout.LayoutParams(GridLayout.InvokeSpec(0), GridLayout.InvokeSpec(0)) });
                grid.SetGrid();
            });
            // Worked numbers: 16 tiles get 3 columns and 6 rows, that is 18 cells, the first
            // layout shown here with room for all 16.
            Assert.Equal((3, 6), (grid.ColumnCount, grid.RowCount));
            app.Sip("JsSIPEventCall closed");
        }
    }
}
