/*
 * Connects a WebView-based calling screen to Android audio, sensor, vibration and screen services,
 * and also declares a small holder for ICE candidate data. The constructor looks up the system
 * services once, and every audio, proximity and vibration method after it relies on them.
 * Proximity events are handled through callbacks that report whether the current call is active
 * and has video. The screen is turned off when the sensor is covered, the speakerphone is paused,
 * and both are restored when it is uncovered. Ringing runs a background vibration loop that the
 * ringer counter and volatile flag stop.
 */
using System;
using Android.Hardware;
using Android.Media;
using Android.OS;

using Android.Views;
using Java.Lang;
using Android.Content;
using TallaLio.Android.Interfaces;
using Android.Webkit;
using Exception = System.Exception;
using Xamarin.Essentials;
using Android.App;
using Android.Net;
using System.Threading;

namespace TallaLio.Android
{
    public class DeviceHandler : IDeviceHandler
    {
        private readonly WebviewActivity activity;

        public SensorManager mSensorManager;
        private Sensor mProximity;

        public AudioManager audioManager;

        private Vibrator vibrator;
        /// <summary>
        /// Read by the thread-pool vibration loop and written from StartRinger and StopRinger, so
        /// it is volatile to make the stop visible to that loop.
        /// </summary>
        private volatile bool vibratorRunning;
        /// <summary>
        /// Generation counter: each StartRinger increments it, and a loop keeps running only while
        /// its captured copy still equals the current value.
        /// </summary>
        private int ringerLoop;
        /// <summary>
        /// Set when a near reading turns the speakerphone off during a call, so the next far
        /// reading can turn it back on.
        /// </summary>
        private bool TurnOnSpeakerOnProximityFar;
        /// <summary>
        /// Static, so StopRinger on any instance stops the ringtone most recently started by
        /// StartRinger.
        /// </summary>
        private static Ringtone ringtone;
        public static WakeLocks wakelocks;

        public bool SpeakerPhone
        {
            get
            {
                return audioManager.SpeakerphoneOn;
            }
        }
         
        /// <summary>
        /// True when either a wired headset or headphones or a Bluetooth SCO device is listed among
        /// the audio devices.
        /// </summary>
        public bool HeadsetConnected()
        {
            return WiredHeadsetConnected() || BluetoothHeadsetConnected();
        }
        bool toggleDeviceWasPressed = false;

        public bool getToggleDeviceWasPressed()
        {
            return toggleDeviceWasPressed;
        }

        public void setToggleDeviceWasPressed(bool bol)
        {
            toggleDeviceWasPressed = bol;
        }
    

        /// <summary>
        /// Scans input and output devices (GetDevicesTargets.All) and reports only the SCO type,
        /// not other Bluetooth audio types.
        /// </summary>
        public bool BluetoothHeadsetConnected()
        {
            var devices = audioManager.GetDevices(GetDevicesTargets.All);
            foreach (var device in devices)
            {
                if (device.Type == AudioDeviceType.BluetoothSco)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Records what this class last requested through StartBluetoothSco or StopBluetoothSco;
        /// bluetoothScoOn reads the live AudioManager state instead.
        /// </summary>
        bool bluetoothConnected = false;
        public void startBluetoothConnection()
        {
            audioManager.StartBluetoothSco();
            bluetoothConnected = true;
            // choosenDevice takes "bt" here and "speaker" when SCO is stopped, and
            // SetChoosenDevice can override it.
            choosenDevice = "bt";
        }

        public bool bluetoothScoOn()
        {
            return audioManager.BluetoothScoOn;
        }

        public void stopBluetoothConnection()
        {
 
            audioManager.StopBluetoothSco();
            bluetoothConnected = false;
            choosenDevice = "speaker";
        }

        public bool WiredHeadsetConnected()
        {
            var devices = audioManager.GetDevices(GetDevicesTargets.All);
            foreach (var device in devices)
            {

                if (device.Type == AudioDeviceType.WiredHeadset || device.Type == AudioDeviceType.WiredHeadphones)
                    return true;
            }
            return false;
        }
        
        int width = 640;
        int height = 480;
        string choosenDevice = "speaker";

        /// <summary>
        /// The system services must be fetched here before any other member runs, because all
        /// audio, sensor and vibration calls dereference these fields.
        /// </summary>
        public DeviceHandler(WebviewActivity activity)
        {
            this.activity = activity;
            var nManager = (NotificationManager)global::Android.App.Application.Context.GetSystemService(Context.NotificationService);
            // Clears any notifications the app left posted, whenever a handler is created.
            nManager.CancelAll();

            mSensorManager = (SensorManager)global::Android.App.Application.Context.ApplicationContext.GetSystemService(Context.SensorService);
            // Null if the device has no proximity sensor.
            mProximity = mSensorManager.GetDefaultSensor(SensorType.Proximity);

            audioManager = (AudioManager)global::Android.App.Application.Context.ApplicationContext.GetSystemService(Context.AudioService);

            vibrator = (Vibrator)global::Android.App.Application.Context.GetSystemService(global::Android.Content.Context.VibratorService);
            wakelocks = new WakeLocks();

        }

        public void CameraSetSize(int width, int height)
        {
        }

        public void SwitchCamera()
        {
        }

        public void StopCapture()
        {
            SipClientHandler.CallHasVideo((callHasVideo) =>
            {
                if (callHasVideo)
                {
                    activity.sipClientHandler?.StopCapture();
                }
            });
        }

        /// <summary>
        /// Resumes camera capture and keeps the screen on for video calls, and makes sure capture
        /// is stopped for audio-only calls.
        /// </summary>
        public void ResumeCapture()
        {
            SipClientHandler.CallHasVideo((callHasVideo) => {
                if (callHasVideo)
                {
                    activity.sipClientHandler?.StartCapture();
                    activity.deviceHandler.SetScreenOn(true);
                }
                else
                {
                    activity.sipClientHandler?.StopCapture();
                }
        
            });
        }

        public void RegisterProximitySensor()
        {
            // Registers the activity, not this object, as the listener, so sensor events arrive at
            // the activity.
            mSensorManager.RegisterListener(activity, mProximity, SensorDelay.Normal);
        }

        /// <summary>
        /// Near turns the screen off and acquires the proximity wake lock, and switches the
        /// speakerphone off if it was on during a call. Far re-enables the screen, the speakerphone
        /// and video capture during a call, then releases that wake lock.
        /// </summary>
        public void OnSensorChanged(SensorEvent e)
        {
            Console.WriteLine("OnSensorChanged: " + e.Sensor.Type.ToString());
            SipClientHandler.CallHasVideo((bool callHasVideo) =>
            {
                SipClientHandler.CallActive((bool callActive) =>
                {
                    if (e.Sensor.Type.ToString().Equals("Proximity"))
                    {
                        // Only a reading equal to the sensor's maximum range counts as far. For
                        // example, with a maximum of 5.0, a reading of 5.0 is far and 0.0 or 3.0
                        // is near.
                        if (e.Values[0] == mProximity.MaximumRange)
                        {
                            Console.WriteLine("proximity far!");
                            if (callActive)
                            {
                                activity.deviceHandler.SetScreenOn(true);
                                // The speaker is restored only if a near reading switched it off
                                // and no headset is connected, so audio is not moved away from a
                                // headset.
                                if (!HeadsetConnected() && TurnOnSpeakerOnProximityFar)
                                {
                                    SetSpeakerPhoneOn(true);
                                    // Redraws the call view so its speaker state matches the
                                    // change.
                                    WebviewActivity.GetInstance().callScreen.Call.Invalidate();
                                }
                                if (callHasVideo)
                                {
                                    activity.sipClientHandler?.StartCapture();
                                }
                            }
                            // Cleared even when no call is active, so a stale flag cannot turn the
                            // speaker on in a later call.
                            TurnOnSpeakerOnProximityFar = false;
                            wakelocks.ProximityWakeLockRelease();
                        }
                        else
                        {
                            Console.WriteLine("proximity near!");
                            activity.deviceHandler.SetScreenOn(false);
                            wakelocks.ProximityWakeLockAcquire();
                            if (callActive && SpeakerPhone)
                            {
                                TurnOnSpeakerOnProximityFar = true;
                                SetSpeakerPhoneOn(false);
                                WebviewActivity.GetInstance().callScreen.Call.Invalidate();
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("other sensor not handled");
                    }
                });
            });
        }

        /// <summary>
        /// Normal mode vibrates only when the system setting "vibrate_when_ringing" equals 1
        /// (missing counts as 0), Vibrate mode always does, Silent mode never does. Any other mode
        /// falls through to false.
        /// </summary>
        private bool DetectVibrate()
        {
            var mode = audioManager.RingerMode;
            bool shouldVibrate = false;
            switch (mode)
            {
                case RingerMode.Normal:
                    if (1 == global::Android.Provider.Settings.System.GetInt(activity.ContentResolver, "vibrate_when_ringing", 0))
                    {
                        shouldVibrate = true;
                    }
                    else
                    {
                        shouldVibrate = false;
                    }
                    break;
                case RingerMode.Silent:
                    shouldVibrate = false;
                    break;
                case RingerMode.Vibrate:
                    shouldVibrate = true;
                    break;
            }

            return shouldVibrate;
        }
        public void StartRinger()
        {
            // Vibration starts only when the device has a vibrator and the ringer mode calls for
            // it, but the ringtone below plays in every case.
            if (vibrator != null && vibrator.HasVibrator && DetectVibrate())
            {
                vibratorRunning = true;
                // Taking a new generation number makes any loop left from an earlier StartRinger
                // exit after its current sleep, so two loops never keep vibrating together.
                int loop = ++ringerLoop;
                // Each pass vibrates 1 s and then sleeps 4 s. After StopRinger, or once a newer
                // StartRinger has begun its own loop, the loop exits at the end of its current
                // sleep, so up to 4 s later.
                System.Threading.ThreadPool.QueueUserWorkItem(
                    new WaitCallback(
                        delegate (object o)
                        {
                            while (vibratorRunning && loop == ringerLoop)
                            {
                                int duration = 1000;

                                // VibrationEffect exists from API 26 (O); older versions use the
                                // duration-only Vibrate overload.
                                if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O)
                                {
                                    vibrator.Vibrate(VibrationEffect.CreateOneShot(duration, VibrationEffect.DefaultAmplitude));
                                }
                                else {
                                    vibrator.Vibrate(duration);
                                }
                                System.Threading.Thread.Sleep(4000);
                            }
                        }
                    )
                );
            }
            // Any failure in looking up or playing the default ringtone is swallowed, so vibration
            // still goes on without sound.
            try
            {
                global::Android.Net.Uri alert = RingtoneManager.GetDefaultUri(RingtoneType.Ringtone);

                ringtone = RingtoneManager.GetRingtone(activity.ApplicationContext, alert);
                ringtone.Play();
            }
            catch (System.Exception)
            {
            }
        }

        public void StopRinger()
        {
            if (ringtone != null)
            {
                ringtone.Stop();
                ringtone = null;
            }
            // Does not cancel a pulse already in progress; the loop sees the flag only when it
            // next checks its condition.
            vibratorRunning = false;
        }

        public bool GetSpeakerPhoneOn()
        {
            return audioManager.SpeakerphoneOn;
        }

        public void SetSpeakerPhoneOn(bool enable)
        {
            audioManager.SpeakerphoneOn = enable;
        }

        public void ToggleSpeaker()
        {
            audioManager.SpeakerphoneOn = !audioManager.SpeakerphoneOn;
        }

        public bool getBluetoothConnected()
        {
            return bluetoothConnected;
        }

        public void ToggleDeviceBT()
        {
            if (bluetoothConnected)
            {
                stopBluetoothConnection();
            }
            else
            {
                startBluetoothConnection();
            }
        }

        public void SetChoosenDevice(string dev = "speaker")
        {
            choosenDevice = dev;
        }

        public string ChoosenDevice()
        {
            return choosenDevice;
        }

        /// <summary>
        /// Switches between Bluetooth SCO and the speakerphone so that only one is active. The
        /// speaker is turned off before SCO starts, and turned on after SCO stops.
        /// </summary>
        public void ToggleBTAndSpeaker()
        {
            if (bluetoothConnected)
            {
                stopBluetoothConnection();
                audioManager.SpeakerphoneOn = true;
            }
            else
            {
                
                audioManager.SpeakerphoneOn = false;
                startBluetoothConnection();
            }
        }

        /// <summary>
        /// A launch counts as a push wake-up only when the extra "WebviewActivityExtraData" is
        /// "wakeup!". In that case an "answer" extra arms auto-answer and a full wake lock is
        /// taken; any other intent returns false and changes nothing.
        /// </summary>
        public bool CheckIfPushWakeUp(global::Android.Content.Intent intent)
        {
            Console.WriteLine("CheckIfPushWakeUp");
            string WebviewActivityExtraData = intent.GetStringExtra("WebviewActivityExtraData");
            if ("wakeup!".Equals(WebviewActivityExtraData))
            {
                Console.WriteLine("its a wakeup!");
                if (intent.GetStringExtra("IncomingCallServiceExtraData") == "answer")
                {
                    activity.callHandler.SetPendingAutoAnswer();
                }
                wakelocks.FullWakeLockAcquire();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Window flags are changed inside RunOnUiThread because Android allows window changes only
        /// on the UI thread, and callers such as the sensor callback may run elsewhere.
        /// </summary>
        public void SetScreenOn(bool enable) {
            activity.RunOnUiThread(() => {
                if (enable)
                {
                    activity.Window.AddFlags(WindowManagerFlags.KeepScreenOn);
                }
                else
                {
                    activity.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                }
            });
        }
    }

    /// <summary>
    /// Holds the three values of a WebRTC ICE candidate: the candidate line, the media stream id
    /// and the index of its m-line in the SDP.
    /// </summary>
    class RTCIceCandidate
    {
        public RTCIceCandidate(string candidate, string sdpMid, int sdpMLineIndex)
        {
            this.candidate = candidate;
            this.sdpMid = sdpMid;
            this.sdpMLineIndex = sdpMLineIndex;
        }

        public string candidate;
        public string sdpMid;
        public int sdpMLineIndex;
    }

}
