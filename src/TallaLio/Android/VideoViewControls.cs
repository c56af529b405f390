/*
 * Builds and drives the call overlay laid over the video view: hangup, camera switch, speaker and
 * Bluetooth buttons, a call duration label and a close button that returns to the call screen.
 * CreateMenuView, reached through ShowMenuViewInitial, must run first, because it assigns every
 * view the other methods use. Showing and hiding fade the overlay in and out on the UI thread, and
 * a six-second timer hides it again, with button presses restarting that countdown. A polling
 * worker started by TouchStart turns the shouldToggleControls flag, set from outside, into
 * ToggleControls calls.
 */
using Android.Media;
using Android.OS;
using System;
using System.Text;
using System.Threading;
using System.Timers;
using Android.Widget;
using Android.Views;
using Android.App;
using TallaLio.Android.Interfaces;
using Android.Graphics;
using Android.Util;
using Android.Content.Res;
using Android.Animation;

namespace TallaLio.Android
{
    public class VideoViewControls
    {
        private ICallHandler callHandler;
        private IDeviceHandler deviceHandler;
        /// <summary>
        /// Set as soon as a show or hide is requested, before the posted UI work has run.
        /// </summary>
        private bool menuViewIsShown = false;

        // to handle touch with delay as in android native app
        Thread touchWorker;
        /// <summary>
        /// Keeps the touch worker's loop running; TouchStop clears it to end the thread.
        /// </summary>
        private bool active;
        /// <summary>
        /// Set by outside code to ask for one toggle; the worker clears it after acting on it.
        /// </summary>
        public bool shouldToggleControls;

        public ViewGroup controls;
        private LinearLayout actions;
        private ImageButton speakerButton;
        private ImageButton hangupButton;
        private ImageButton cameraButton;
        private ImageButton deviceButton;
        private LinearLayout deviceWrapper;
        private LinearLayout outputWrapper;
        private TextView deviceButtonText;
        /// <summary>
        /// Fires 6000 ms after being started; its handler hides the overlay and stops the timer, so
        /// it does not keep repeating.
        /// </summary>
        public System.Timers.Timer hideControlsTimer = new System.Timers.Timer(6000);
        private TextView call_duration_text;
        private LinearLayout closeButton;

        public VideoViewControls(ICallHandler callHandler, IDeviceHandler deviceHandler)
        {
            this.callHandler = callHandler;
            this.deviceHandler = deviceHandler;

            hideControlsTimer.AutoReset = true;
            // Elapsed runs on a thread-pool thread, which works here because HideMenuView posts
            // its view changes to the UI thread.
            hideControlsTimer.Elapsed += delegate (object obj, ElapsedEventArgs args)
            {
                HideMenuView();
                hideControlsTimer.Stop();
            }; 
        }

        /// <summary>
        /// Stopping then starting restarts the countdown from zero, so each button press gives
        /// another full six seconds.
        /// </summary>
        void ResetTimer()
        {
            hideControlsTimer.Stop();
            hideControlsTimer.Start();
        }

        /// <summary>
        /// When shown, stop the timer and hide; otherwise show and start the timer so the overlay
        /// hides itself after six seconds untouched.
        /// </summary>
        public void ToggleControls()
        {
            if (menuViewIsShown)
            {
                hideControlsTimer.Stop();
                HideMenuView();
                return;
            }

            ShowMenuView();
            hideControlsTimer.Start();
        }

        //calledFrom JsInterface.java
        public void UpdateDuration(String duration)
		{
            // Besides setting the duration label, each call re-syncs the output button with the
            // Bluetooth state, so that button is refreshed as often as this is called.
            var activity = WebviewActivity.GetInstance();

            activity.RunOnUiThread(() => {
                // start change device logic
                if (!deviceHandler.BluetoothHeadsetConnected())
                {
                    // No headset: show the plain speaker toggle and clear the pressed flag, so a
                    // headset connected later starts out on Bluetooth again.
                    outputWrapper.Visibility = ViewStates.Visible;
                    deviceWrapper.Visibility = ViewStates.Gone;
                    deviceHandler.setToggleDeviceWasPressed(false);
                }
                else
                {
                    // The pressed flag is true when the user pressed the device button while on
                    // Bluetooth; while false the button offers speaker and a dropped SCO link is
                    // restarted, while true speaker is kept and no reconnect is tried.
                    if (!deviceHandler.getToggleDeviceWasPressed())
                    {
                        deviceButton.SetImageResource(Resource.Drawable.icon_call_audio_bt);
                        deviceButtonText.Text = activity.GetString(Resource.String.btn_speaker);
                        if (!deviceHandler.bluetoothScoOn())
                            deviceHandler.startBluetoothConnection();
                    }
                    else
                    {
                        deviceButton.SetImageResource(Resource.Drawable.icon_media_route_on_0_mono_dark);
                        deviceButtonText.Text = activity.GetString(Resource.String.btn_bluetooth);
                    }

                    outputWrapper.Visibility = ViewStates.Gone;
                    deviceWrapper.Visibility = ViewStates.Visible;
                }
                // end change device logic

                call_duration_text.Text = duration;
            });
        }

        /// <summary>
        /// Sets the button row's bottom margin in pixels, 10 in landscape and 30 in portrait;
        /// nothing happens before CreateMenuView has set actions.
        /// </summary>
        public void OrientationChange(object sender, global::Android.Content.Res.Orientation orientation)
        {
            WebviewActivity.GetInstance().RunOnUiThread(() => {
                if (actions != null && actions.LayoutParameters != null)
                {
                    LinearLayout.LayoutParams lp = (LinearLayout.LayoutParams)actions.LayoutParameters;
                    if(orientation == global::Android.Content.Res.Orientation.Landscape)
                    {
                        lp.SetMargins(0, 0, 0, 10);
                    }
                    else
                    {
                        lp.SetMargins(0, 0, 0, 30);
                    }
                    
                }
            });
		}

        /// <summary>
        /// First display: builds and attaches the overlay and starts the auto-hide timer.
        /// </summary>
        public void ShowMenuViewInitial()
        {
            Console.WriteLine("show menu initial");
            CreateMenuView();
            hideControlsTimer.Start();
        }

        /// <summary>
        /// Inflates a fresh overlay, wires its buttons and attaches it full-screen; each call makes
        /// new views and handlers and replaces the earlier field references.
        /// </summary>
        void CreateMenuView()
        {
            var activity = WebviewActivity.GetInstance();
            var videoControls = activity.LayoutInflater.Inflate(Resource.Layout.video_controls_overlay, null);

            actions = videoControls.FindViewById<LinearLayout>(Resource.Id.actions);
            speakerButton = videoControls.FindViewById<ImageButton>(Resource.Id.btn_toggle_speaker);
            hangupButton = videoControls.FindViewById<ImageButton>(Resource.Id.btn_hangup);
            cameraButton = videoControls.FindViewById<ImageButton>(Resource.Id.btn_toggle_camera);
            call_duration_text = videoControls.FindViewById<TextView>(Resource.Id.call_duration_container);
            call_duration_text.SetTextColor(Color.Rgb(230, 230, 230));
            deviceWrapper = videoControls.FindViewById<LinearLayout>(Resource.Id.btn_switch_device_wrapper);
            outputWrapper = videoControls.FindViewById<LinearLayout>(Resource.Id.btn_toggle_speaker_wrapper);
            deviceButton = videoControls.FindViewById<ImageButton>(Resource.Id.btn_switch_device);
            deviceButtonText = videoControls.FindViewById<TextView>(Resource.Id.btn_switch_device_text);

            deviceWrapper.Visibility = ViewStates.Gone;

            closeButton = videoControls.FindViewById<LinearLayout>(Resource.Id.close_video_view);
            // Leaves the video view: hide this overlay, clear the open flag, rebuild the content
            // view, restore the top bar and status bar colour, stop the touch worker and restart
            // the shown-time count of VideoViewControlsV2, whose go-back menu item runs the same
            // steps.
            closeButton.Click += (a, e) =>
            {

                HideMenuView();
                var webviewActivity = WebviewActivity.GetInstance();
                SipClientHandler.videoViewShouldBeOpen = false;
                webviewActivity.UpdateContentView();
                webviewActivity.topBar.ShowTopbar(webviewActivity.callScreen.Call);
                webviewActivity.SetStatusBarColor(webviewActivity.activeCallStatusBarColor);
                webviewActivity.videoViewWebRtc.videoViewControls.TouchStop();
                webviewActivity.videoViewWebRtc.videoViewControlsV2.ResetViewShownTimeStamp();
            };


            controls = (ViewGroup)videoControls;

            hangupButton.Click += (a, e) =>
            {
                // Stopped so the timer does not fire HideMenuView after hangup.
                hideControlsTimer.Stop();
                callHandler.Hangup();
            };

            cameraButton.Click += (a, e) =>
            {
                // The camera is switched only for the JSSIP client type; for other types the press
                // just restarts the timer.
                if (WebviewActivity.GetInstance().sipClientHandler.GetSipClientType() == SipClientHandler.SipClientType.JSSIP)
                    WebviewActivity.GetInstance().webRtcClient.SwitchCamera();
                ResetTimer();
            };

            // The icon mirrors deviceHandler.SpeakerPhone when built and again after each toggle.
            speakerButton.SetImageResource(deviceHandler.SpeakerPhone ? Resource.Drawable.icon_media_route_on_0_mono_dark : Resource.Drawable.icon_media_route_off_0_mono_dark);
            speakerButton.Click += (a, e) =>
            {
                deviceHandler.ToggleSpeaker();
                speakerButton.SetImageResource(deviceHandler.SpeakerPhone ? Resource.Drawable.icon_media_route_on_0_mono_dark : Resource.Drawable.icon_media_route_off_0_mono_dark);
                ResetTimer();
            };

            deviceButton.Click += (a, e) =>
            {
                // start change device logic
                deviceHandler.setToggleDeviceWasPressed(deviceHandler.bluetoothScoOn());
                // The pressed flag was taken before this toggle, so it is true exactly when the
                // press started from Bluetooth, and UpdateDuration then stops reconnecting
                // Bluetooth.
                deviceHandler.ToggleBTAndSpeaker();
                // Icon and label follow the SCO state after the toggle: on Bluetooth the label
                // offers speaker, otherwise it offers Bluetooth.
                deviceButton.SetImageResource(deviceHandler.bluetoothScoOn() ? Resource.Drawable.icon_call_audio_bt : Resource.Drawable.icon_media_route_on_0_mono_dark);
                deviceButtonText.Text = deviceHandler.bluetoothScoOn() ? activity.GetString(Resource.String.btn_speaker) : activity.GetString(Resource.String.btn_bluetooth);
                // end change device logic
                ResetTimer();
            };

            // start change device logic
            if (deviceHandler.bluetoothScoOn())
            {
                // With SCO already on, the device button replaces the speaker toggle and offers
                // switching to speaker.
                deviceButton.SetImageResource(Resource.Drawable.icon_call_audio_bt);
                deviceButtonText.Text = activity.GetString(Resource.String.btn_speaker);
                deviceWrapper.Visibility = ViewStates.Visible;
                outputWrapper.Visibility = ViewStates.Gone;
            }
            else
            {
                deviceWrapper.Visibility = ViewStates.Gone;
                outputWrapper.Visibility = ViewStates.Visible;
            }
            // end change device logic

            if (WebviewActivity.GetInstance().sipClientHandler.GetSipClientType() == SipClientHandler.SipClientType.JSSIP)
            {
                // For the JSSIP client type the whole button row is hidden.
                actions.Visibility = ViewStates.Gone;

            }

            // Attaching is posted to the UI thread, so the overlay may appear after this method
            // returns.
            activity.RunOnUiThread(() => {
                activity.AddContentView(videoControls, new global::Android.App.ActionBar.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
            });
            Console.WriteLine("createmenuview end");
        }

        /// <summary>
        /// Makes the overlay visible and fades it to full opacity on the UI thread; it is re-added
        /// to the activity only when no view with id videoview is found there.
        /// </summary>
        void ShowMenuView()
        {
            var activity = WebviewActivity.GetInstance();
            activity.RunOnUiThread(() =>
            {
                controls.Visibility = ViewStates.Visible;
                if (activity.FindViewById(Resource.Id.videoview) == null)
                {
                    activity.AddContentView(controls, new global::Android.App.ActionBar.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
                }

                // Setting a listener with an empty callback replaces the one HideMenuView left on
                // this view's animator, so that remove-on-end action cannot run after this
                // fade-in.
                controls.Animate().Alpha(1.0f).SetListener(new CustomAnimatorListener(() => {
                    //callback for animation end
                }));
            });
            menuViewIsShown = true;
            Console.WriteLine("showmenuview end");
        }

        /// <summary>
        /// Fades the overlay out on the UI thread and, when the fade ends, makes it Gone and
        /// removes it from its parent; it does nothing before CreateMenuView has run or while the
        /// overlay is detached, and can be called from any thread, the timer's included.
        /// </summary>
        public void HideMenuView()       
        {
            if (controls == null)
                return;

            WebviewActivity.GetInstance().RunOnUiThread(() =>
            {
                if (controls.Parent != null)
                {
                    // The parent is captured now because removal happens later, in the animation
                    // end callback.
                    ViewGroup parent = (ViewGroup)controls.Parent;
                    controls.Animate().Alpha(0f).SetListener(new CustomAnimatorListener(() => {
                        //callback for animation end
                        controls.Visibility = ViewStates.Gone;
                        parent.RemoveView(controls);
                    }));
                }
            });
            menuViewIsShown = false;
            Console.WriteLine("hidemenuview end");

        }

        /// <summary>
        /// Polls every 200 ms; after a toggle it waits another 200 ms before clearing the flag, so
        /// requests set in that window are dropped and toggles come at most about every 400 ms.
        /// </summary>
        private void TouchThread()
        {
            while (active)
            {
                try
                {
                    if (shouldToggleControls)
                    {
                        ToggleControls();
                        Thread.Sleep(200);
                        shouldToggleControls = false;
                    }
                    Thread.Sleep(200);
                }
                catch (ThreadInterruptedException e)
                {
                    // TouchStop interrupts a sleep; the loop then re-checks active and exits once
                    // it is cleared.
                    Console.WriteLine("touchthread interrupt!");
                }
            }
            Console.WriteLine("touchthread end");
        }

        /// <summary>
        /// Starts a new worker with a cleared flag, so a request left over from an earlier session
        /// is not acted on.
        /// </summary>
        public void TouchStart()
        {
            active = true;
            shouldToggleControls = false;
            touchWorker = new Thread(() => TouchThread());
            touchWorker.Start();
        }

        /// <summary>
        /// Clears active and interrupts the worker's sleep so it exits without waiting out its
        /// pause, then hides the overlay.
        /// </summary>
        public void TouchStop()
        {
            active = false;
            if (touchWorker != null)
            {
                touchWorker.Interrupt();
                touchWorker = null;
            }
            HideMenuView();

        }

    };
}
