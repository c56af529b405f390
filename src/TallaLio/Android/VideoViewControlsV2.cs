/*
 * A RelativeLayout that hosts the second overlay layout for the video view: a popup menu to go
 * back to the call or change camera, camera and microphone mute, speaker or Bluetooth output, and
 * hangup. The constructor inflates the layout, wires the buttons and adds the layout to this view;
 * Activate refreshes the icons from the WebRTC client and device handler when the view is shown
 * again. viewShownTimeStamp, in Unix seconds, is set on construction, in Activate and in
 * ResetViewShownTimeStamp, and a microphone press more than 299 seconds later briefly swaps the
 * content view to a black screen and back.
 */
using System;
using System.Text;
using Android.Widget;
using Android.Content;
using Android.Views;
using Android.Graphics;
using System.Threading;
using TallaLio.Android.Interfaces;
using Java.Lang;

namespace TallaLio.Android
{
    public class VideoViewControlsV2 : RelativeLayout
    {
        private Context context;
        private ICallHandler callHandler;
        private IDeviceHandler deviceHandler;

        private ImageButton toggleCamMuteBtn;
        private ImageButton toggleMicBtn;
        private ImageButton toggleSpeakerBtn;
        private ImageButton toggleBluetoothBtn;
        private TextView toggleBluetoothText;
        private LinearLayout toggleSpeakerWrapper;
        private LinearLayout toggleBluetoothWrapper;


        public LinearLayout videoControls;

        /// <summary>
        /// Unix time in seconds when the view was last shown or reset; read by the microphone
        /// button.
        /// </summary>
        private long viewShownTimeStamp;


        public VideoViewControlsV2(Context context, ICallHandler callHandler, IDeviceHandler deviceHandler) : base(context)
        {
            this.context = context;
            this.callHandler = callHandler;
            this.deviceHandler = deviceHandler;
            viewShownTimeStamp = DateTimeOffset.Now.ToUnixTimeSeconds();
            var activity = WebviewActivity.GetInstance();

            videoControls = (LinearLayout)activity.LayoutInflater.Inflate(Resource.Layout.video_controls_overlay_v2, null);
            // Makes the inflated layout fill this RelativeLayout, which it is added to at the end
            // of the constructor.
            videoControls.LayoutParameters = new RelativeLayout.LayoutParams(
                ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent
                );

            var openMenuBtn = videoControls.FindViewById<ImageButton>(Resource.Id.open_menu);
            openMenuBtn.Click += (a, e) =>
            {
                // A new popup is built on each press, anchored to the menu button.
                PopupMenu popup = new PopupMenu(context, openMenuBtn);
                popup.Inflate(Resource.Menu.video_popup_menu);
                popup.MenuItemClick += (s, o) =>
                {
                    switch (o.Item.ItemId)
                    {
                        case Resource.Id.go_back_to_call:
                            // Same steps as the close button in VideoViewControls, then opens the
                            // chat for the call.
                            var _activity = WebviewActivity.GetInstance();
                            _activity.videoViewWebRtc.videoViewControls.HideMenuView();
                            SipClientHandler.videoViewShouldBeOpen = false;
                            _activity.UpdateContentView();
                            _activity.topBar.ShowTopbar(_activity.callScreen.Call);
                            _activity.SetStatusBarColor(_activity.activeCallStatusBarColor);
                            _activity.videoViewWebRtc.videoViewControls.TouchStop();
                            _activity.videoViewWebRtc.videoViewControlsV2.ResetViewShownTimeStamp();
                            _activity.jsinterface.OpenChatForCall();
                            break;
                        case Resource.Id.cam_change:
                            // Switching is skipped while the camera is muted.
                            if (WebviewActivity.GetInstance().webRtcClient.CameraIsEnabled())
                                WebviewActivity.GetInstance().webRtcClient.SwitchCamera();
                            break;
                    }
                };
                popup.Show();
            };

            toggleCamMuteBtn = videoControls.FindViewById<ImageButton>(Resource.Id.toggle_camera);
            toggleCamMuteBtn.Click += (a, e) =>
            {
                System.Console.WriteLine("Clicked toggle cam btn");
                WebviewActivity.GetInstance().webRtcClient.ToggleMuteCamera();
                // The icon shows the state read back after the toggle, not an assumed flip.
                toggleCamMuteBtn.SetImageResource(WebviewActivity.GetInstance().webRtcClient.CameraIsEnabled() ? Resource.Drawable.ic_video_24dp : Resource.Drawable.ic_video_off_24dp);
            };

            toggleMicBtn = videoControls.FindViewById<ImageButton>(Resource.Id.mute_microphone);
            toggleMicBtn.Click += (a, e) =>
            {
                System.Console.WriteLine("Clicked toggle mic btn");
                WebviewActivity.GetInstance().webRtcClient.ToggleMicrophone();
                SetMicButtonImage();
                // Example: shown at 1000 s, a press at 1300 s gives 300 > 299 and runs the swap,
                // while a press at 1299 s does not; the timestamp is reset first, so the next swap
                // needs another 300 seconds.
                if (DateTimeOffset.Now.ToUnixTimeSeconds() - viewShownTimeStamp > 299L)
                {
                    ResetViewShownTimeStamp();
                    WebviewActivity.GetInstance().RunOnUiThread(() =>
                    {
                        // A black full-screen view is laid over BaseView, and BaseView becomes the
                        // content view for a moment.
                        RelativeLayout tmpView = new RelativeLayout(global::Android.App.Application.Context);
                        tmpView.SetBackgroundColor(Color.Black);
                        tmpView.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent,ViewGroup.LayoutParams.MatchParent);
                        WebviewActivity.GetInstance().BaseView.SetBackgroundColor(Color.Transparent);
                        WebviewActivity.GetInstance().BaseView.AddView(tmpView);
                        WebviewActivity.GetInstance().BaseView.BringChildToFront(tmpView);
                        WebviewActivity.GetInstance().SetContentView(WebviewActivity.GetInstance().BaseView);
                        WebviewActivity.GetInstance().BaseView.BringToFront();
                        // Going through the thread pool posts the restore as a later UI message,
                        // so the BaseView swap is processed before the video view is set back and
                        // the black view removed.
                        ThreadPool.QueueUserWorkItem(state => {

                        WebviewActivity.GetInstance().RunOnUiThread(() =>
                            {
                                var videoView = WebviewActivity.GetInstance().sipClientHandler.GetVideoView();
                                WebviewActivity.GetInstance().SetContentView(videoView);
                                videoView.BringToFront();
                                WebviewActivity.GetInstance().BaseView.RemoveView(tmpView);
                            });
                        });
                    });

                }
            };

            toggleSpeakerBtn = videoControls.FindViewById<ImageButton>(Resource.Id.toggle_speaker);
            toggleSpeakerBtn.SetImageResource(deviceHandler.SpeakerPhone ? Resource.Drawable.icon_media_route_on_0_mono_dark : Resource.Drawable.icon_media_route_off_0_mono_dark);
            toggleSpeakerBtn.Click += (a, e) =>
            {
                System.Console.WriteLine("Clicked toggle speaker btn");
                deviceHandler.ToggleSpeaker();
                toggleSpeakerBtn.SetImageResource(deviceHandler.SpeakerPhone ? Resource.Drawable.icon_media_route_on_0_mono_dark : Resource.Drawable.icon_media_route_off_0_mono_dark);
            };

            toggleBluetoothText = videoControls.FindViewById<TextView>(Resource.Id.toggle_bluetooth_text);

            toggleBluetoothBtn = videoControls.FindViewById<ImageButton>(Resource.Id.toggle_bluetooth);
            // Starts with the Bluetooth icon; after a press the icon and label follow
            // getBluetoothConnected(), whereas VideoViewControls reads bluetoothScoOn().
            toggleBluetoothBtn.SetImageResource(Resource.Drawable.icon_call_audio_bt);
            toggleBluetoothBtn.Click += (a, e) =>
            {
                System.Console.WriteLine("Clicked toggle bluetooth btn");
                // Stores whether SCO was on before toggling, the same pressed flag that
                // VideoViewControls.UpdateDuration reads.
                deviceHandler.setToggleDeviceWasPressed(deviceHandler.bluetoothScoOn());
                deviceHandler.ToggleBTAndSpeaker();
                toggleBluetoothBtn.SetImageResource(deviceHandler.getBluetoothConnected() ? Resource.Drawable.icon_call_audio_bt : Resource.Drawable.icon_media_route_on_0_mono_dark);
                toggleBluetoothText.Text = deviceHandler.getBluetoothConnected() ? activity.GetString(Resource.String.btn_speaker) : activity.GetString(Resource.String.btn_bluetooth);
            };

            toggleSpeakerWrapper = videoControls.FindViewById<LinearLayout>(Resource.Id.toggle_speaker_wrapper);
            toggleBluetoothWrapper = videoControls.FindViewById<LinearLayout>(Resource.Id.toggle_bluetooth_wrapper);

            // Runs after both wrappers are looked up, since it sets their visibility.
            SetSpeakerOrBluetoothButtons();

            var hangupBtn = videoControls.FindViewById<ImageButton>(Resource.Id.call_hangup);
            hangupBtn.Click += (a, e) =>
            {
                System.Console.WriteLine("Clicked hangup btn");
                callHandler.Hangup();
            };

            this.AddView(videoControls);
        }

        /// <summary>
        /// Reads the state from webRtcClient instead of tracking it, so the icon is right whatever
        /// toggled the microphone.
        /// </summary>
        public void SetMicButtonImage()
        {
            toggleMicBtn.SetImageResource(WebviewActivity.GetInstance().webRtcClient.MicrophoneIsEnabled() ? Resource.Drawable.icon_btn_mute_on_nofill_dark : Resource.Drawable.icon_btn_mute_off_nofill_dark);
        }

        /// <summary>
        /// Shows one output control, the Bluetooth wrapper when a headset is connected and the
        /// speaker wrapper otherwise, then refreshes the speaker icon.
        /// </summary>
        public void SetSpeakerOrBluetoothButtons()
        {
            if (deviceHandler.BluetoothHeadsetConnected())
            {
                toggleBluetoothWrapper.Visibility = ViewStates.Visible;
                toggleSpeakerWrapper.Visibility = ViewStates.Gone;
            }
            else
            {
                toggleBluetoothWrapper.Visibility = ViewStates.Gone;
                toggleSpeakerWrapper.Visibility = ViewStates.Visible;
            }

            toggleSpeakerBtn.SetImageResource(deviceHandler.SpeakerPhone ? Resource.Drawable.icon_media_route_on_0_mono_dark : Resource.Drawable.icon_media_route_off_0_mono_dark);
        }

        /// <summary>
        /// Re-reads camera, microphone and output state into the buttons and restarts the
        /// shown-time count, so the 300-second check measures from this moment.
        /// </summary>
        public void Activate()
        {
            toggleCamMuteBtn.SetImageResource(WebviewActivity.GetInstance().webRtcClient.CameraIsEnabled() ? Resource.Drawable.ic_video_24dp : Resource.Drawable.ic_video_off_24dp);
            toggleMicBtn.SetImageResource(WebviewActivity.GetInstance().webRtcClient.MicrophoneIsEnabled() ? Resource.Drawable.icon_btn_mute_on_nofill_dark : Resource.Drawable.icon_btn_mute_off_nofill_dark);
            SetSpeakerOrBluetoothButtons();
            viewShownTimeStamp = DateTimeOffset.Now.ToUnixTimeSeconds();
        }

        public void ResetViewShownTimeStamp()
        {
            viewShownTimeStamp = DateTimeOffset.Now.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Every direct child of videoControls must be a LinearLayout or the cast throws; children
        /// get no padding in landscape and 7 dp on each side in portrait.
        /// </summary>
        public void SetLayout()
        {
            bool isLandscape = WebviewActivity.GetInstance().OrientationIsLandscape();

            for (int i = 0; i < videoControls.ChildCount; i++)
            {
                var child = (LinearLayout)videoControls.GetChildAt(i); //switch buttons

                if (isLandscape)
                {
                    child.SetPadding(0, 0, 0, 0);
                }
                else
                {
                    int padding = WebviewActivity.DpToPx(7);
                    child.SetPadding(padding, padding, padding, padding);
                }
            }
        }
    }
}
