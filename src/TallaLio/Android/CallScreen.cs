/*
 * Drives the native in-call overlay that sits over the activity's web view. init binds the
 * layout's views and wires button clicks to the call and device handlers, and the Call setter
 * moves the invalidate subscription to whichever call is shown. An invalidate with no arguments
 * redraws the whole screen through Update, while a "time" invalidate runs only UpdateTime, which
 * also keeps the Bluetooth/speaker toggle in step with the device handler on each tick of a
 * connected call. View changes are posted to the UI thread with RunOnUiThread, and init must run
 * before Call is set or Show, Hide or Update run, because they use the views it looks up.
 */
using System;
using Android.Animation;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Widget;
using TallaLio.Android.Interfaces;
using Sentry;
using Orientation = Android.Content.Res.Orientation;

namespace TallaLio.Android
{
    public class CallScreen
    {
        private IDeviceHandler deviceHandler = null;
        private ICallHandler callHandler = null;

        public LinearLayout callView;

        private TextView _title;
        private TextView _subTitle;
        private TextView _duration;
        private ImageView _image;

        private LinearLayout _hangupWrapper;
        private LinearLayout _answerWrapper;

        private LinearLayout _outputWrapper;
        private LinearLayout _micWrapper;
        private LinearLayout _deviceWrapper;

        private ImageButton _hangupButton;
        private ImageButton _answerButton;
        private ImageButton _closeButton;
        private ImageButton _outputButton;
        private ImageButton _micButton;
        private ImageButton _deviceButton;


        private TextView _hangupButtonText;
        private TextView _outputButtonText;
        private TextView _micButtonText;
        private TextView _deviceButtonText;

        private Spinner _spinner;

        /// <summary>
        /// Used for label colours: the mic label takes activeColor while muted and the output label
        /// takes it while speakerphone is on; otherwise both take inActiveColor.
        /// </summary>
        private Color activeColor = Color.White;
        private Color inActiveColor = Color.AliceBlue;

        private bool toggleWasPressed = false;

        private string currentOutput;

        /// <summary>
        /// Replacing the call moves the invalidate subscription from the old call to the new one,
        /// so only the displayed call can redraw the screen. Assigning the same instance again only
        /// rewrites the field. Assigning null unsubscribes, and the Update that is then posted
        /// returns at once.
        /// </summary>
        public SoftphoneCall Call
        {
            get
            {
                return _call;
            }
            set
            {
                bool updated = false;

                if (_call != value)
                {
                    if (_call != null)
                    {
                        _call.InvalidateEvent -= OnInvalidateCall;
                    }

                    if (value != null)
                    {
                        value.InvalidateEvent += OnInvalidateCall;
                    }

                    updated = true;
                }

                _call = value;

                if (updated)
                {                    
                    // Update touches views, so it is posted to the UI thread whichever thread
                    // assigns the call.
                    activity.RunOnUiThread(
                        () => {
                             Update();
                        });
                }
            }
        }
        private SoftphoneCall _call;


        private WebviewActivity activity;

        /// <summary>
        /// Only stores its collaborators; no view exists until init runs.
        /// </summary>
        public CallScreen(WebviewActivity activity, ICallHandler callHandler, IDeviceHandler deviceHandler)
        {
            this.activity = activity;
            this.deviceHandler = deviceHandler;
            this.callHandler = callHandler;
        }

        /// <summary>
        /// Each call adds another set of click handlers and another OrientationChange subscription,
        /// because all of them are attached with +=.
        /// </summary>
        public void init()
        {
            callView = activity.BaseView.FindViewById<LinearLayout>(Resource.Id.callScreen);

            _title = callView.FindViewById<TextView>(Resource.Id.title);
            _subTitle = callView.FindViewById<TextView>(Resource.Id.subTitle);
            _duration = callView.FindViewById<TextView>(Resource.Id.duration);
            _image = callView.FindViewById<ImageView>(Resource.Id.image);

            _hangupWrapper = callView.FindViewById<LinearLayout>(Resource.Id.hangupWrapper);

            _answerWrapper = callView.FindViewById<LinearLayout>(Resource.Id.answerWrapper);

            _outputWrapper = callView.FindViewById<LinearLayout>(Resource.Id.outputWrapper);

            _micWrapper = callView.FindViewById<LinearLayout>(Resource.Id.micWrapper);

            _answerButton = callView.FindViewById<ImageButton>(Resource.Id.answerButton);
            _hangupButton = callView.FindViewById<ImageButton>(Resource.Id.hangupButton);

            _outputButton = callView.FindViewById<ImageButton>(Resource.Id.outputButton);
            _outputButtonText = callView.FindViewById<TextView>(Resource.Id.outputButtonText);

            _micButton = callView.FindViewById<ImageButton>(Resource.Id.micButton);
            _micButtonText = callView.FindViewById<TextView>(Resource.Id.micButtonText);

            _hangupButtonText = callView.FindViewById<TextView>(Resource.Id.hongupButtonText);

            _deviceWrapper = callView.FindViewById<LinearLayout>(Resource.Id.btWrapper);
            _deviceButton = callView.FindViewById<ImageButton>(Resource.Id.deviceButton);
            _deviceButtonText = callView.FindViewById<TextView>(Resource.Id.deviceButtonText);

            // The device toggle starts hidden; UpdateTime or showDeviceWrapper reveal it later.
            _deviceWrapper.Visibility = global::Android.Views.ViewStates.Gone;



            // Check if device already has bluetooth
            if (deviceHandler.getBluetoothConnected())
            {
                // Only the icon and label are set here; the wrapper stays Gone.
                _deviceButton.SetImageResource(Resource.Drawable.ic_headset_mic_white_48dp);
                _deviceButtonText.Text = activity.GetString(Resource.String.bluetooth);
            }

            // Hides the answer button and shows the emitting text at once, without waiting for the
            // call's state to change; the next full Update redraws from the real state.
            _answerButton.Click += (object sender, EventArgs e) => {
                callHandler.Answer(_call);
                _answerWrapper.Visibility = global::Android.Views.ViewStates.Gone;
                _subTitle.Text = activity.Resources.GetString(Resource.String.emitting);
            };

            _hangupButton.Click += (object sender, EventArgs e) => {
                callHandler.Hangup();
            };

            _closeButton = callView.FindViewById<ImageButton>(Resource.Id.closeButton);
            // Closing only hides the overlay and leaves the call running; Hide runs with
            // onEstablished false, so the navigation bar returns to its default colour.
            _closeButton.Click += (object sender, EventArgs e) => {
                Hide();
            };

            _outputButton.Click += (sender, args) =>
            {
                // After toggling, the call is invalidated so the output icon, which Update reads
                // from deviceHandler.SpeakerPhone, can be redrawn.
                deviceHandler.ToggleSpeaker();
                Call.Invalidate();
            };

            _deviceButton.Click += (sender, args) =>
            {
                toggleWasPressed = true;
                // Stores whether SCO was on before the toggle, so it is true when the user leaves
                // Bluetooth for the speaker. UpdateTime reads this flag: while it is true it shows
                // the speaker icon and does not restart Bluetooth, so the user's choice is not
                // undone on the next tick.
                deviceHandler.setToggleDeviceWasPressed(deviceHandler.bluetoothScoOn());

                // If bt sco is on, set device to the speaker
                if (deviceHandler.bluetoothScoOn())
                {
                    // The chosen device is always the opposite of the current route: "speaker"
                    // when SCO is on, "bt" when it is off.
                    deviceHandler.SetChoosenDevice("speaker");
                } else
                {
                    deviceHandler.SetChoosenDevice("bt");
                }

                // If bluetooth headset is connected, toogle between bt headset and phone speaker
                deviceHandler.ToggleBTAndSpeaker();


                // The icon follows the route just chosen: ToggleBTAndSpeaker clears
                // getBluetoothConnected when audio leaves Bluetooth.
                if (deviceHandler.getBluetoothConnected())
                {
                    _deviceButton.SetImageResource(Resource.Drawable.ic_headset_mic_white_48dp);
                    _deviceButtonText.Text = activity.GetString(Resource.String.bluetooth);
                } else
                {
                    _deviceButton.SetImageResource(Resource.Drawable.ic_speaker_phone_white_48dp);
                    _deviceButtonText.Text = activity.GetString(Resource.String.switch_to_phone_speaker);
                }

            };

            _micButton.Click += (sender, args) =>
           {
               // The mute state lives on the call; Update reads _call.AudioMute to choose the mic
               // icon and label colour.
               callHandler.ToggleMicrophone(_call);
               Call.Invalidate();
           };

            // Makes the overlay consume taps on its empty areas instead of passing them to views
            // underneath.
            callView.Clickable = true;

            // Sets the starting orientation once; later changes arrive through the
            // OrientationChange subscription below.
            if (activity.PhoneOrientation == Orientation.Landscape)
            {
                _image.Visibility = global::Android.Views.ViewStates.Gone;
            }

            activity.OrientationChange += OrientationChange;

        }

        private void currentOutputState()
        {
        }

        /// <summary>
        /// The image is hidden only in landscape; any other reported orientation shows it.
        /// </summary>
        public void OrientationChange(object sender, Orientation orientation)
        {
            if (orientation == Orientation.Landscape)
            {
                activity.RunOnUiThread(() => {
                    _image.Visibility = global::Android.Views.ViewStates.Gone;
                });
            }
            else
            {
                activity.RunOnUiThread(() => {
                    _image.Visibility = global::Android.Views.ViewStates.Visible;
                });
            }
        }

        /// <summary>
        /// Null args request a full redraw. Non-null args are cast to CallInvalidateEventArgs, and
        /// only the "time" type is handled; other types are ignored.
        /// </summary>
        public void OnInvalidateCall(EventArgs args)
        {

            if (args != null)
            {
                CallInvalidateEventArgs cArgs = (CallInvalidateEventArgs)args;

                //  Update only the time
                if (cArgs.TypeOfUpdate == "time")
                {
                    activity.RunOnUiThread(UpdateTime);
                }
            }
            else
            {
                // A terminated call unsubscribes itself before the final redraw, so no later event
                // from it reaches this screen. A null call skips this step and Update returns
                // early.
                if (_call?.GetState() == SoftphoneCallState.Terminated)
                {
                    _call.InvalidateEvent -= OnInvalidateCall;
                }


                activity.RunOnUiThread(Update);
            }
        }

        internal void Show()
        {
            // The overlay becomes visible and fades in before the web view is hidden. The web view
            // is hidden only in the animation's end callback, so it stays underneath during the
            // fade.
            activity.RunOnUiThread(() => {
                callView.Visibility = global::Android.Views.ViewStates.Visible;
                callView.Animate().Alpha(1).SetListener(new CustomAnimatorListener(new Action(() =>
                {
                    this.activity.webview.Visibility = global::Android.Views.ViewStates.Gone;
                })));

                activity.SetNavigationBarColor(activity.navBarInCallColor);
            });
        }

        /// <summary>
        /// The web view is shown and brought to the front first, and the overlay is set to Gone
        /// only when its fade-out ends. Passing onEstablished as true keeps the in-call navigation
        /// bar colour.
        /// </summary>
        internal void Hide(bool onEstablished = false)
        {
            activity.RunOnUiThread(() => {
                this.activity.webview.Visibility = global::Android.Views.ViewStates.Visible;
                this.activity.webview.BringToFront();
                callView.Animate().Alpha(0).SetListener(new CustomAnimatorListener(new Action(() =>
                {
                    callView.Visibility = global::Android.Views.ViewStates.Gone;
                })));

                if (!onEstablished)
                {
                    activity.SetNavigationBarColor(activity.navBarDefaultColor);
                }
            });
        }

        /// <summary>
        /// Invisible and Gone both count as hidden. During a fade-out this stays true until the end
        /// callback sets Gone.
        /// </summary>
        public Boolean isVisible()
        {
            return callView.Visibility == global::Android.Views.ViewStates.Visible;
        }

        /// <summary>
        /// Returns at once when there is no call. The title is always the app label and the
        /// subtitle is the call's own state text. Each of the four handled states sets the button
        /// wrappers; any other state leaves them as they were. UpdateTime runs last, so for a
        /// connected call it can still swap the output and device wrappers.
        /// </summary>
        public void Update()
        {
            if (_call == null)
            {
                return;
            }

            _title.Text = activity.AppLabel;

            _subTitle.Text = _call.GetStateRepresentation();

            SoftphoneCallState state = _call.GetState();
            bool showAVControl = false;
            if (state == SoftphoneCallState.Ringing)
            {
                // Hangup stays available while ringing; its label below becomes "reject" for an
                // incoming call and "hang up" for an outgoing one.
                _hangupWrapper.Visibility = global::Android.Views.ViewStates.Visible;

                if (_call.Incoming)
                {
                    _deviceWrapper.Visibility = global::Android.Views.ViewStates.Gone;
                    _outputWrapper.Visibility = global::Android.Views.ViewStates.Gone;

                    // The answer icon comes from the callback's result: a video camera when the
                    // call has video, a phone handset otherwise.
                    SipClientHandler.CallHasVideo.Invoke(videoCall =>
                    {
                        if (videoCall)
                            _answerButton.SetImageResource(Resource.Drawable.ic_videocam_white_36dp);
                        else
                            _answerButton.SetImageResource(Resource.Drawable.ic_call_white_36dp);

                        //Only show the answerWrapper after trying to find whether the incoming call has video enabled.
                        _answerWrapper.Visibility = global::Android.Views.ViewStates.Visible;
                    });

                    _hangupButtonText.Text = activity.GetString(Resource.String.reject_call);
                }
                else
                {
                    _answerWrapper.Visibility = global::Android.Views.ViewStates.Gone;
                    _hangupButtonText.Text = activity.GetString(Resource.String.hangup);
                }

                // Applies to incoming and outgoing ringing alike. The duration uses Invisible
                // rather than Gone, so it keeps its layout space for when the call connects.
                _deviceWrapper.Visibility = global::Android.Views.ViewStates.Gone;
                _outputWrapper.Visibility = global::Android.Views.ViewStates.Gone;
                _duration.Visibility = global::Android.Views.ViewStates.Invisible;
            }
            else if (state == SoftphoneCallState.Connected)
            {
                // A connected call shows the duration and the audio controls; UpdateTime then
                // decides whether the output button or the device toggle appears.
                _duration.Visibility = global::Android.Views.ViewStates.Visible;

                _hangupWrapper.Visibility = global::Android.Views.ViewStates.Visible;

                _hangupButtonText.Text = activity.GetString(Resource.String.hangup);

                _answerWrapper.Visibility = global::Android.Views.ViewStates.Gone;
                showAVControl = true;
            }
            else if (state == SoftphoneCallState.Terminated)
            {
                // Output and mic wrappers are hidden further down, because showAVControl stays
                // false for this state.
                _hangupWrapper.Visibility = global::Android.Views.ViewStates.Gone;
                _answerWrapper.Visibility = global::Android.Views.ViewStates.Gone;
                _duration.Visibility = global::Android.Views.ViewStates.Invisible;

                _deviceWrapper.Visibility = global::Android.Views.ViewStates.Gone;
            }
            else if (state == SoftphoneCallState.Paused)
            {
                // Shows the same controls as Connected, but UpdateTime's Bluetooth sync runs only
                // for Connected, so a paused call keeps its wrappers as set here.
                _duration.Visibility = global::Android.Views.ViewStates.Visible;

                _hangupWrapper.Visibility = global::Android.Views.ViewStates.Visible;

                _hangupButtonText.Text = activity.GetString(Resource.String.hangup);

                _answerWrapper.Visibility = global::Android.Views.ViewStates.Gone;
                showAVControl = true;
            }


            if (showAVControl)
            {
                _outputWrapper.Visibility = global::Android.Views.ViewStates.Visible;
                _micWrapper.Visibility = global::Android.Views.ViewStates.Visible;

                // For a muted call this picks the mic-off icon and the White label; unmuted gives
                // the mic icon and the AliceBlue label.
                _micButton.SetImageResource((_call.AudioMute ? Resource.Drawable.ic_mic_off_white_48dp : Resource.Drawable.ic_mic_white_48dp));
                _micButtonText.SetTextColor((_call.AudioMute ? activeColor : inActiveColor));

                _outputButton.SetImageResource(deviceHandler.SpeakerPhone ? Resource.Drawable.ic_speaker_phone_white_48dp : Resource.Drawable.ic_speaker_white_48dp);
                _outputButtonText.SetTextColor(deviceHandler.SpeakerPhone ? activeColor : inActiveColor);


            }
            else
            {
                _outputWrapper.Visibility = global::Android.Views.ViewStates.Gone;
                _micWrapper.Visibility = global::Android.Views.ViewStates.Gone;
            }

            UpdateTime();
        }

        /// <summary>
        /// The device toggle and the output button are shown one at a time: when show is true the
        /// toggle appears and the output button hides, otherwise the reverse. toggledToSpeaker
        /// chooses which route's icon and label appear. For a connected call, the next UpdateTime
        /// tick can overwrite these settings.
        /// </summary>
        public void showDeviceWrapper(bool show, bool toggledToSpeaker = false)
        {
            if (show)
            {
                if (toggledToSpeaker)
                {
                    _deviceButton.SetImageResource(Resource.Drawable.ic_speaker_phone_white_48dp);
                    _deviceButtonText.Text = activity.GetString(Resource.String.switch_to_phone_speaker);
                } else
                {
                    _deviceButton.SetImageResource(Resource.Drawable.ic_headset_mic_white_48dp);
                    _deviceButtonText.Text = activity.GetString(Resource.String.bluetooth);
                }

                _deviceWrapper.Visibility = global::Android.Views.ViewStates.Visible;
                _outputWrapper.Visibility = global::Android.Views.ViewStates.Gone;
            }
            else
            {
                _outputWrapper.Visibility = global::Android.Views.ViewStates.Visible;
                _deviceWrapper.Visibility = global::Android.Views.ViewStates.Gone;
            }
        }


        /// <summary>
        /// Runs on every "time" invalidate and at the end of each Update. For a connected call with
        /// no Bluetooth headset, it shows the output button and clears the toggle flag. With a
        /// headset, it shows the device toggle and uses the flag to choose the icon. The duration
        /// text is then set for any state; with no call it is cleared.
        /// </summary>
        public void UpdateTime()
        {
            if (_call != null)
            {

                // If bluetooth headset is not connected, use device speaker
                if (_call.GetState() == SoftphoneCallState.Connected)
                {

                    // If Bluetooth headset is not connected fall back to phoneSpeaker.
                    if (!deviceHandler.BluetoothHeadsetConnected())
                    {
                        _outputWrapper.Visibility = global::Android.Views.ViewStates.Visible;
                        _deviceWrapper.Visibility = global::Android.Views.ViewStates.Gone;

                        // Clearing the flag means the next headset connection starts on Bluetooth
                        // rather than on the speaker.
                        deviceHandler.setToggleDeviceWasPressed(false);
                    }
                    else // Make sure the toggle button frontend is in sync with the toggeling state
                    {
                        
                        if (deviceHandler.getToggleDeviceWasPressed() == false)
                        {
                            _deviceButton.SetImageResource(Resource.Drawable.ic_headset_mic_white_48dp);
                            _deviceButtonText.Text = activity.GetString(Resource.String.bluetooth);

                            // SCO is started only when it is not already on, so repeated ticks do
                            // not restart a working connection, but they keep asking until it
                            // comes up.
                            if (!deviceHandler.bluetoothScoOn())
                            {
                                deviceHandler.startBluetoothConnection();
                            }
                        }
                        else
                        {
                            _deviceButton.SetImageResource(Resource.Drawable.ic_speaker_phone_white_48dp);
                            _deviceButtonText.Text = activity.GetString(Resource.String.switch_to_phone_speaker);
                        }    

                        
                        _outputWrapper.Visibility = global::Android.Views.ViewStates.Gone;
                        _deviceWrapper.Visibility = global::Android.Views.ViewStates.Visible;
                    }                                 
                }

                _duration.Text = _call.Duration;
            }
            else
            {
                _duration.Text = "";
            }
        }
    }
}
