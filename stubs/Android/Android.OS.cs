// Stand-in for Mono.Android's Android.OS, Android.Net, Android.Net.Http, Android.Hardware,
// Android.Media and Android.Util: device state (build, power, vibrator, sensors, audio,
// network) as plain values that the host can set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Gingerbread = 9,
        Kitkat = 19,
        Lollipop = 21,
        M = 23,
        O = 26,
        OMr1 = 27,
        P = 28,
        Tiramisu = 33
    }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.Tiramisu;
            public static string Release { get; set; } = "13";
        }
    }

    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, Java.Lang.Object> values = new Dictionary<string, Java.Lang.Object>();

        public Java.Lang.Object Get(string key)
        {
            return values.TryGetValue(key, out var value) ? value : null;
        }

        public void PutString(string key, string value)
        {
            values[key] = new Java.Lang.String(value);
        }
    }

    public class Message : Java.Lang.Object
    {
        public Bundle Data { get; } = new Bundle();
    }

    public interface IBinder
    {
    }

    [Flags]
    public enum WakeLockFlags
    {
        Partial = 1,
        Full = 26,
        ProximityScreenOff = 32,
        AcquireCausesWakeup = 0x10000000
    }

    public class PowerManager : Java.Lang.Object
    {
        public readonly List<WakeLock> Locks = new List<WakeLock>();

        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag)
        {
            var wakeLock = new WakeLock(levelAndFlags, tag);
            lock (Locks)
                Locks.Add(wakeLock);
            return wakeLock;
        }

        public class WakeLock : Java.Lang.Object
        {
            public WakeLock(WakeLockFlags flags, string tag)
            {
                Flags = flags;
                Tag = tag;
            }

            public WakeLockFlags Flags { get; }
            public string Tag { get; }
            public bool IsHeld { get; private set; }

            /// <summary>
            /// Acquire only sets a flag here, so two Acquire calls are undone by one Release; on
            /// Android a wake lock is reference-counted by default and needs as many releases as
            /// acquires.
            /// </summary>
            public void Acquire()
            {
                IsHeld = true;
            }

            public void Release()
            {
                // Android throws a Java RuntimeException with this message rather than an
                // InvalidOperationException.
                if (!IsHeld)
                    throw new InvalidOperationException("WakeLock under-locked " + Tag);
                IsHeld = false;
            }
        }
    }

    public class VibrationEffect : Java.Lang.Object
    {
        public const int DefaultAmplitude = -1;
        public long Milliseconds { get; private set; }

        /// <summary>
        /// The amplitude is ignored and nothing is checked; Android throws IllegalArgumentException
        /// for a duration of zero or less, or for an amplitude outside 1 to 255 other than
        /// DefaultAmplitude.
        /// </summary>
        public static VibrationEffect CreateOneShot(long milliseconds, int amplitude)
        {
            return new VibrationEffect { Milliseconds = milliseconds };
        }
    }

    public class Vibrator : Java.Lang.Object
    {
        public bool HasVibrator { get; set; } = true;
        public int Vibrations { get; private set; }

        public void Vibrate(long milliseconds)
        {
            Vibrations++;
        }

        public void Vibrate(VibrationEffect effect)
        {
            Vibrations++;
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string text;

        private Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public string GetQueryParameter(string key)
        {
            int q = text.IndexOf('?');
            if (q < 0)
                return null;
            string query = text.Substring(q + 1).Split('#')[0];
            foreach (var pair in query.Split('&'))
            {
                var kv = pair.Split('=', 2);
                if (System.Uri.UnescapeDataString(kv[0]) == key)
                    return kv.Length > 1 ? System.Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            }
            return null;
        }

        public override string ToString()
        {
            return text;
        }
    }

    public enum ConnectivityType
    {
        Mobile = 0,
        Wifi = 1
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public ConnectivityType Type { get; set; }
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo { get; set; } = new NetworkInfo { Type = ConnectivityType.Wifi };
    }
}

namespace Android.Net.Http
{
    public class SslError : Java.Lang.Object
    {
    }
}

namespace Android.Hardware
{
    public enum SensorType
    {
        Proximity = 8
    }

    public enum SensorDelay
    {
        Normal = 3
    }

    public enum SensorStatus
    {
        AccuracyHigh = 3
    }

    public class Sensor : Java.Lang.Object
    {
        public SensorType Type { get; set; }
        public float MaximumRange { get; set; }
    }

    public class SensorEvent : Java.Lang.Object
    {
        public Sensor Sensor { get; set; }
        public IList<float> Values { get; set; }
    }

    public interface ISensorEventListener
    {
        void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy);
        void OnSensorChanged(SensorEvent e);
    }

    public class SensorManager : Java.Lang.Object
    {
        public readonly Sensor Proximity = new Sensor { Type = SensorType.Proximity, MaximumRange = 5f };
        public readonly List<(ISensorEventListener Listener, Sensor Sensor)> Listeners = new List<(ISensorEventListener, Sensor)>();

        public Sensor GetDefaultSensor(SensorType type)
        {
            return type == SensorType.Proximity ? Proximity : null;
        }

        /// <summary>
        /// Always returns true here, even with a null listener or sensor; Android returns false in
        /// those cases.
        /// </summary>
        public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay rate)
        {
            lock (Listeners)
                Listeners.Add((listener, sensor));
            return true;
        }

        public void UnregisterListener(ISensorEventListener listener)
        {
            lock (Listeners)
                Listeners.RemoveAll(l => l.Listener == listener);
        }

        /// <summary>
        /// The sensor reads a new value: each registered listener is told.
        /// </summary>
        public void Report(Sensor sensor, float value)
        {
            List<ISensorEventListener> listeners;
            lock (Listeners)
                listeners = Listeners.Where(l => l.Sensor == sensor).Select(l => l.Listener).ToList();
            foreach (var listener in listeners)
                Stubs.Host.RunOnMain(() => listener.OnSensorChanged(new SensorEvent { Sensor = sensor, Values = new[] { value } }));
        }
    }
}

namespace Android.Media
{
    public enum Mode
    {
        Normal = 0,
        Ringtone = 1,
        InCall = 2,
        InCommunication = 3
    }

    public enum RingerMode
    {
        Silent = 0,
        Vibrate = 1,
        Normal = 2
    }

    public enum Stream
    {
        VoiceCall = 0,
        Ring = 2
    }

    public enum GetDevicesTargets
    {
        Inputs = 1,
        Outputs = 2,
        All = 3
    }

    public enum AudioDeviceType
    {
        BuiltinSpeaker = 2,
        WiredHeadset = 3,
        WiredHeadphones = 4,
        BluetoothSco = 7
    }

    public enum RingtoneType
    {
        Ringtone = 1,
        Notification = 2
    }

    public class AudioAttributes : Java.Lang.Object
    {
    }

    public class AudioDeviceInfo : Java.Lang.Object
    {
        public AudioDeviceType Type { get; set; }
    }

    public class AudioManager : Java.Lang.Object
    {
        public readonly List<AudioDeviceInfo> Devices = new List<AudioDeviceInfo> { new AudioDeviceInfo { Type = AudioDeviceType.BuiltinSpeaker } };

        public bool SpeakerphoneOn { get; set; }
        public Mode Mode { get; set; }
        public RingerMode RingerMode { get; set; } = RingerMode.Normal;
        public bool BluetoothScoOn { get; private set; }

        /// <summary>
        /// The flags are ignored and every device is returned; Android returns only inputs or only
        /// outputs when asked for one kind.
        /// </summary>
        public AudioDeviceInfo[] GetDevices(GetDevicesTargets flags)
        {
            lock (Devices)
                return Devices.ToArray();
        }

        public void StartBluetoothSco()
        {
            BluetoothScoOn = GetDevices(GetDevicesTargets.All).Any(d => d.Type == AudioDeviceType.BluetoothSco);
        }

        public void StopBluetoothSco()
        {
            BluetoothScoOn = false;
        }
    }

    public class Ringtone : Java.Lang.Object
    {
        public static Ringtone Playing { get; private set; }

        public Android.Net.Uri Uri { get; set; }

        public void Play()
        {
            Playing = this;
        }

        public void Stop()
        {
            if (Playing == this)
                Playing = null;
        }
    }

    public static class RingtoneManager
    {
        public static Android.Net.Uri GetDefaultUri(RingtoneType type)
        {
            return Android.Net.Uri.Parse("content://settings/system/" + type.ToString().ToLowerInvariant());
        }

        public static Ringtone GetRingtone(Android.Content.Context context, Android.Net.Uri uri)
        {
            return new Ringtone { Uri = uri };
        }
    }
}

namespace Android.Util
{
    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1
    }

    public static class Log
    {
        /// <summary>
        /// Returns 0 here; Android returns the number of bytes written to the log.
        /// </summary>
        public static int Debug(string tag, string msg)
        {
            Console.WriteLine(tag + ": " + msg);
            return 0;
        }
    }

    public class Property : Java.Lang.Object
    {
        public Property(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
