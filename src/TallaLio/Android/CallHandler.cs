/*
 * Coordinates one softphone call at a time between the SIP client handler, the device layer
 * (ringer, audio mode, screen, sensors, Bluetooth) and the activity's call screen, top bar, status
 * bar and system notification. Init saves the account as JSON in preferences, creates a JsSIP
 * handler when none exists, then passes the account on to that handler. The SIP stack reports
 * progress through HandleStackEvent, which creates the SoftphoneCall on outgoing or incoming
 * events, switches audio routing once the call is established and tears everything down when it
 * closes. Notification buttons come back as intents to HandleIntent, and SetPendingAutoAnswer
 * opens a ten-second window in which the next incoming call is answered without user input.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.Media;
using Android.Webkit;
using Android.App;
using AndroidX.Core.App;
using Android.Content;
using Xamarin.Essentials;
using Android.OS;
using PelteRo.Common.SIP;

namespace TallaLio.Android.Interfaces
{
     partial interface ICallHandler
     {
        void Init(SipAccount account);
        SoftphoneCallState GetCurrentCallState();
    }
}
namespace TallaLio.Android
{
    /// <summary>
    /// Keeps no call object of its own: CurrentCall reads and writes activity.callScreen.Call, so
    /// the call screen, top bar and notification all work on the same SoftphoneCall instance.
    /// </summary>
    public class CallHandler : Interfaces.ICallHandler
    {
        public static int NotificationMessage = 222;
        /// <summary>
        /// Used as the id for both Notify and Cancel, so each update replaces the single call
        /// notification instead of stacking new ones.
        /// </summary>
        public static int NotificationSoftphoneCall = 3000;
        public static int NotificationSoftphoneMessage = 3001;
        public static int IncomingCallServiceNotificationId = 333333;
        public static List<IncomingCallService> IncomingCallServices = null;

        private WebviewActivity activity;
        private DeviceHandler deviceHandler;
        private static string rtp_stats;
        
        /// <summary>
        /// The getter yields null when the activity or its call screen is missing; the setter
        /// writes straight to activity.callScreen.Call.
        /// </summary>
        private SoftphoneCall CurrentCall { get => activity?.callScreen?.Call; set => activity.callScreen.Call = value; }
        /// <summary>
        /// Read through the activity on every use, so a handler that Init creates later is seen
        /// here without being stored again.
        /// </summary>
        private SipClientHandler sipClientHandler { get => activity.sipClientHandler; }
        /// <summary>
        /// Set by SetPendingAutoAnswer, consumed by the CALL_INCOMING branch and cleared by the
        /// timer when ten seconds pass without an incoming call.
        /// </summary>
        public bool PendingAutoAnswer;

        /// <summary>
        /// The single auto-answer timer; each SetPendingAutoAnswer call stops the previous one and
        /// replaces it.
        /// </summary>
        System.Timers.Timer timer;

        public CallHandler(WebviewActivity activity, DeviceHandler deviceHandler, SipClientHandler sipClientHandler)
        {
            this.activity = activity;
            this.deviceHandler = deviceHandler;

            // Channels and groups exist only from API 26. The "call" channel must exist before
            // SetActiveCallNotification builds with that channel id, and its sound is set to null
            // because ringing comes from deviceHandler.StartRinger, not from the notification.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var notificationManager = (NotificationManager)activity.GetSystemService(Context.NotificationService);
                var groupId = "softphone_group";
                var group = new NotificationChannelGroup(groupId, "Softphone");
                notificationManager.CreateNotificationChannelGroup(group);
                var notificationChannelSoftphoneCall = new NotificationChannel("call", "call", NotificationImportance.Default);
                notificationChannelSoftphoneCall.Description = "Softphone";
                notificationChannelSoftphoneCall.SetSound(null, null);
                notificationChannelSoftphoneCall.Group = groupId;
                notificationManager.CreateNotificationChannel(notificationChannelSoftphoneCall);
            }
        }

        /// <summary>
        /// Steps run in a fixed order: ensure the home directory, create the SIP handler if
        /// missing, stop early when there is no stored configuration, store the account and detect
        /// a change, start push, then initialise the SIP handler. Every exception, including the
        /// one thrown when WebRTC is unsupported, is passed to Logging.Exception and not rethrown,
        /// so callers never see a failure.
        /// </summary>
        public void Init(SipAccount account)
        {
            Console.WriteLine("InitSIPClient");
            try
            {

                if (!System.IO.Directory.Exists(WebviewActivity.home))
                {
                    System.IO.Directory.CreateDirectory(WebviewActivity.home);
                }
                if (sipClientHandler == null)
                {
                    if (activity.HasWebRtcCapability())
                    {

                        activity.InitJsSIPWebView();
                        // The JsSIP web view is initialised before the handler is created and
                        // assigned to activity.sipClientHandler, which the sipClientHandler
                        // property then reads.
                        activity.sipClientHandler = new JsSIPHandler(this.activity, deviceHandler, activity.callHandler);
                    }
                    else
                    {
                        throw new System.Exception("Failed to create sipClientHandler because webrtc unsupported");
                    }
                }
                bool accountDiffers = false;
                // Skippa account null om vi redan har crendentials, t.ex. innan pushapi har restorat profile (efter omstart)
                if (!Preferences.ContainsKey("webrtc_account_json") && String.IsNullOrEmpty(activity.PreferredSoftphoneType))
                {
                    System.Console.WriteLine("Webview must be loaded when no stored conf");
                    return;
                }
                if (account != null)
                {
                    // The change check compares serialized strings. On a first run the stored
                    // value is "" and the new JSON differs, so accountDiffers becomes true; an
                    // unchanged account gives false. The stored value is overwritten either way.
                    var storedJson = Preferences.Get("webrtc_account_json", "");
                    var newJson = account.GetJsSIPAccountString();
                    accountDiffers = storedJson != newJson;
                    Preferences.Set("webrtc_account_json", newJson);
                    if (accountDiffers)
                    {
                        // The log user is updated only when the account changed; otherwise Logging
                        // falls back to parsing the same "webrtc_account_json" preference.
                        Logging.SetUser(SipAccount.GetUserStrFromAccountString(account.GetAccountString(), false));
                    }
                }

                if (account != null)
                {
                    activity.InitPushapi(account);
                }

                // account may be null here, for example after a restart with stored credentials,
                // and accountDiffers is then false.
                sipClientHandler.Init(account, accountDiffers);
            }
            catch (System.Exception ex)
            {
                Logging.Exception(ex);
            }
        }


        /// <summary>
        /// The call argument is the SIP stack's own call object, wrapped in a SoftphoneCall on the
        /// outgoing and incoming events. Event values without a case are only printed.
        /// </summary>
        public void HandleStackEvent(SipClientHandler.SipClientEvent ev, object call)
        {
            string evname = ev.ToString() ?? "";
            System.Console.WriteLine("HandleStackEvent: " + evname);

            switch (ev)
            {
                case SipClientHandler.SipClientEvent.REGISTER_OK:
                    // Registration state reaches the web page through jsinterface on the UI
                    // thread; the null check makes this a no-op before the interface exists.
                    activity.RunOnUiThread(() =>
                    {
                        activity.jsinterface?.SetRegistered(true);
                    });
                    break;
                case SipClientHandler.SipClientEvent.REGISTER_FAIL:
                    activity.RunOnUiThread(() =>
                    {
                        activity.jsinterface?.SetRegistered(false);
                    });
                    break;
                case SipClientHandler.SipClientEvent.CALL_OUTGOING:
                    {
                        // A new SoftphoneCall replaces any current one, and Incoming = false makes
                        // the top bar show the outgoing ringing text.
                        CurrentCall = new SoftphoneCall(call, sipClientHandler.GetDisplayName(call), sipClientHandler.GetOtherPart(call));
                        CurrentCall.Incoming = false;
                        activity.topBar.ShowTopbar(CurrentCall);
                        activity.SetStatusBarColor(activity.activeCallStatusBarColor);

                        break;
                    }
                case SipClientHandler.SipClientEvent.CALL_INCOMING:
                    {
                        activity.HandleIncomingCall();


                        // The ringer starts with audio mode Normal and the Ring volume stream, so
                        // the hardware volume keys adjust ringing until the call is established.
                        deviceHandler.SetScreenOn(true);
                        deviceHandler.StartRinger();
                        deviceHandler.audioManager.Mode = Mode.Normal;
                        activity.VolumeControlStream = global::Android.Media.Stream.Ring;
                        CurrentCall = new SoftphoneCall(call, sipClientHandler.GetDisplayName(call), sipClientHandler.GetOtherPart(call));

                       
                        
                            activity.callScreen.Show();
                        

                        Permissions.CheckPermissions();

                        // activity.callScreen.Call is the object just assigned through
                        // CurrentCall, so the top bar follows the same call as the call screen.
                        activity.topBar.ShowTopbar(activity.callScreen.Call);
                        activity.SetStatusBarColor(activity.activeCallStatusBarColor);

                        // Runs after the call object exists, so the notification is built for the
                        // new call, with answer and decline actions while its state is Ringing.
                        SetActiveCallNotification();


                        if (PendingAutoAnswer)
                        {
                            // The flag is cleared before Answer, so only this one incoming call is
                            // auto-answered; Answer itself skips a call that has already ended.
                            PendingAutoAnswer = false;
                            Answer(CurrentCall);
                        }

                        break;
                    }
                case SipClientHandler.SipClientEvent.CALL_ESTABLISHED:
                    {
                        // The call is marked answered at once; the audio and screen setup below
                        // waits for CallHasVideo to report whether the call has video.
                        activity.callScreen.Call.SetAnswered();

                        SipClientHandler.CallHasVideo.Invoke((bool videoCall) =>
                        {
                            deviceHandler.SetScreenOn(true);
                            deviceHandler.audioManager.Mode = Mode.InCommunication;

                            // Speakerphone is turned on only for a video call without a headset;
                            // an audio call stays on the earpiece.
                            if (!deviceHandler.HeadsetConnected() & videoCall)
                            {
                                deviceHandler.SetSpeakerPhoneOn(true);
                            }

                            // This runs after the speaker step, so with a Bluetooth headset even a
                            // video call ends with the speaker off and audio on Bluetooth.
                            if (deviceHandler.BluetoothHeadsetConnected())
                            {
                                // Switch to bluetooth
                                deviceHandler.startBluetoothConnection();
                                deviceHandler.SetSpeakerPhoneOn(false);
                            }
                            activity.VolumeControlStream = global::Android.Media.Stream.VoiceCall;
                            deviceHandler.StopRinger();

                            sipClientHandler.OnCallEstablished(videoCall);

                            if (videoCall)
                            {
                                // A video call hides the call screen, and each later Invalidate of
                                // the call pushes its duration to the video view.
                                activity.callScreen.Hide(true);
                                CurrentCall.InvalidateEvent += (EventArgs args) =>
                                {
                                    sipClientHandler.UpdateVideoViewDuration(CurrentCall.GetDuration());
                                };
                            }
                            else
                            {
                                // Audio calls register the proximity sensor; CALL_CLOSED undoes it
                                // with mSensorManager.UnregisterListener(activity).
                                deviceHandler.RegisterProximitySensor();
                                CurrentCall.Invalidate();
                            }

                            // Refreshed so the notification now shows the connected state and a
                            // single end-call action.
                            SetActiveCallNotification();
                        });
                        break;
                    }
                case SipClientHandler.SipClientEvent.CALL_CLOSED:
                    {
                        // SetEnded is called before SetActiveCallNotification below, which cancels
                        // the notification once the call's Ended has a value; Answer also ignores
                        // calls whose Ended is set.
                        activity.callScreen.Call.SetEnded();
                        activity.SetStatusBarColor(activity.statusBarColor);

                        SipClientHandler.videoViewShouldBeOpen = true;

                        deviceHandler.SetScreenOn(false);
                        deviceHandler.StopRinger();

                        sipClientHandler.OnCallClosed();
                        deviceHandler.mSensorManager.UnregisterListener(activity);
                        deviceHandler.audioManager.Mode = Mode.Normal;
                        // Audio mode and volume stream go back to the same values used while
                        // ringing, undoing the InCommunication and VoiceCall setup of an
                        // established call.
                        activity.VolumeControlStream = global::Android.Media.Stream.Ring;
                        activity.topBar.HideTopbar();
                        activity.callScreen.Hide(false);

                        SetActiveCallNotification();
                        activity.DoBackgroundingTasks();

                        if (deviceHandler.BluetoothHeadsetConnected())
                        {
                            deviceHandler.stopBluetoothConnection();
                        }

                        deviceHandler.setToggleDeviceWasPressed(false);

                        activity.RunOnUiThread(() =>
                        {
                            // Fires a jQuery 'visibilitychange' event on the page's document, so
                            // its handlers for that event run again after the call ends.
                            activity.jsinterface?.ExecuteJS("$(document).trigger('visibilitychange', '');");
                        });

                        break;
                    }
            }
        }


        /// <summary>
        /// Each call restarts the ten-second window. For example, calls at t=0 and t=5 s leave one
        /// timer, and the flag expires at t=15 s unless an incoming call consumes it first. Elapsed
        /// runs on a thread-pool thread, not the UI thread.
        /// </summary>
        public void SetPendingAutoAnswer()
        {
            PendingAutoAnswer = true;
            if (timer != null)
            {
                timer.Stop();
            }

            timer = new System.Timers.Timer(10000);
            timer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) =>
            {
                Console.WriteLine("ELAPSED");
                // The timer stops itself after its first Elapsed, so it behaves as a one-shot even
                // though System.Timers.Timer repeats by default.
                if (timer != null)
                {
                    timer.Stop();
                    timer = null;
                }

                // If CALL_INCOMING already consumed the flag there is nothing left to do;
                // otherwise it is dropped, so a later call rings normally.
                if (!PendingAutoAnswer) return;
                Console.WriteLine("PENDING AUTO ELAPSED");
                PendingAutoAnswer = false;
            };
            timer.Start();
        }



        /// <summary>
        /// The three actions are the ones SetActiveCallNotification puts on its PendingIntents; any
        /// other action is ignored.
        /// </summary>
        internal void HandleIntent(Intent intent)
        {
            if (intent.Action == "SOFTPHONE_CALL_ANSWER")
            {
                Answer(CurrentCall);
                return;
            }
            if (intent.Action == "SOFTPHONE_CALL_HANGUP")
            {
                Hangup();
                return;
            }
            if (intent.Action == "SOFTPHONE_OPEN_CALL")
            {
                if(CurrentCall != null)
                {
                    deviceHandler.SetScreenOn(true);
                    // Reopening a call shows the video layout through UpdateContentView for video
                    // calls and the native call screen for audio calls.
                    SipClientHandler.CallHasVideo.Invoke((bool hasVideo) =>
                    {
                        if (hasVideo)
                        {
                            activity.UpdateContentView();
                        } else
                        {
                            activity.callScreen.Show();
                        }
                    });
                }
            }
        }

        public void ToggleMicrophone(SoftphoneCall call)
        {
            sipClientHandler.ToggleAudio(call);
        }

        /// <summary>
        /// A null call or one whose Ended has a value is ignored, so a stale notification answer
        /// action has no effect. The ringer is stopped before the SIP stack answers.
        /// </summary>
        public void Answer(SoftphoneCall call)
        {

            if (call != null)
            {
                if (!call.Ended.HasValue)
                {
                    deviceHandler.StopRinger();
                    sipClientHandler.Answer(call);
                }
            }
        }

        public void Hangup()
        {
            sipClientHandler.Hangup();
        }

        /// <summary>
        /// Posts or refreshes the ongoing call notification while the current call has not ended;
        /// with no call or an ended call, the notification is cancelled.
        /// </summary>
        public void SetActiveCallNotification()
        {
            var nm = (NotificationManager)activity.GetSystemService(Context.NotificationService);

            if (CurrentCall != null)
            {
                // Sätt notis
                if (!CurrentCall.Ended.HasValue)
                {
                    var notificationIntent = new Intent(activity, activity.Class);
                    notificationIntent.SetAction("SOFTPHONE_OPEN_CALL");
                    // UpdateCurrent lets the same PendingIntent be reused with fresh extras, and
                    // Immutable is added from API 23, where the flag first exists.
                    var flags = PendingIntentFlags.UpdateCurrent;

                    if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.M)
                    {
                        flags |= PendingIntentFlags.Immutable;
                    }

                    // All three PendingIntents use request code 0. They still stay distinct
                    // because their intents differ by action, which Android compares when matching
                    // PendingIntents.
                    var pendingIntent = PendingIntent.GetActivity(activity, 0, notificationIntent, flags);

                    var builder = new NotificationCompat.Builder(activity, "call")
                        .SetAutoCancel(false)
                        .SetContentIntent(pendingIntent)
                        .SetSmallIcon(TallaLio.Android.Resource.Drawable.outline_phone_24)
                        .SetContentText(CurrentCall.DisplayName) // the message to display.
                        .SetOngoing(true)
                        .SetPriority(NotificationCompat.PriorityMax);
                    // Ringing gets answer and decline actions, while Connected and Paused get one
                    // end-call action. Any other state is still posted, but with no title and no
                    // actions.
                    var state = CurrentCall.GetState();
                    var hangupIntent = new Intent(activity, activity.Class);
                    hangupIntent.SetAction("SOFTPHONE_CALL_HANGUP");
                    var pendingHangupIntent = PendingIntent.GetActivity(activity, 0, hangupIntent, flags);
                    if (state == SoftphoneCallState.Ringing)
                    {
                        var answerIntent = new Intent(activity, activity.Class);
                        answerIntent.SetAction("SOFTPHONE_CALL_ANSWER");
                        var pendingAnswerIntent = PendingIntent.GetActivity(activity, 0, answerIntent, flags);
                        builder.SetContentTitle(CurrentCall.GetStateRepresentation())
                            .AddAction(TallaLio.Android.Resource.Drawable.outline_phone_24, this.activity.GetString(TallaLio.Android.Resource.String.notif_answer), pendingAnswerIntent)
                            .AddAction(TallaLio.Android.Resource.Drawable.outline_call_end_24, this.activity.GetString(TallaLio.Android.Resource.String.notif_call_decline), pendingHangupIntent);
                    }
                    else if (state == SoftphoneCallState.Connected)
                    {
                        builder.SetContentTitle(CurrentCall.GetStateRepresentation())
                            .AddAction(TallaLio.Android.Resource.Drawable.outline_call_end_24, this.activity.GetString(TallaLio.Android.Resource.String.notif_call_end), pendingHangupIntent);
                    }
                    else if (state == SoftphoneCallState.Paused)
                    {
                        builder.SetContentTitle(CurrentCall.GetStateRepresentation())
                            .AddAction(TallaLio.Android.Resource.Drawable.outline_call_end_24, this.activity.GetString(TallaLio.Android.Resource.String.notif_call_end), pendingHangupIntent);
                    }
                    nm.Notify(NotificationSoftphoneCall, builder.Build());
                    return;
                }
            }

            nm.Cancel(NotificationSoftphoneCall);
        }

        /// <summary>
        /// With no current call this reports Terminated, the same state that makes TopBar hide
        /// itself.
        /// </summary>
        public SoftphoneCallState GetCurrentCallState()
        {
            if (CurrentCall != null)
            {
                return CurrentCall.GetState();
            }
            return SoftphoneCallState.Terminated;
        }
    }
}
