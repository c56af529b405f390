// Stand-in for Mono.Android's Android.Content, Android.Content.PM, Android.Content.Res,
// Android.Preferences and Android.Provider: contexts, intents, the package, resources and
// preferences, backed by the stand-in host (Stubs.Host).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Stubs;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string SensorService = "sensor";
        public const string AudioService = "audio";
        public const string VibratorService = "vibrator";
        public const string ConnectivityService = "connectivity";
        public const string ClipboardService = "clipboard";
        public const string DownloadService = "download";
        public const string WindowService = "window";

        private static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>();
        private static readonly Dictionary<string, Func<Java.Lang.Object>> serviceFactories = new Dictionary<string, Func<Java.Lang.Object>>
        {
            { NotificationService, () => new Android.App.NotificationManager() },
            { PowerService, () => new Android.OS.PowerManager() },
            { SensorService, () => new Android.Hardware.SensorManager() },
            { AudioService, () => new Android.Media.AudioManager() },
            { VibratorService, () => new Android.OS.Vibrator() },
            { ConnectivityService, () => new Android.Net.ConnectivityManager() },
            { ClipboardService, () => new ClipboardManager() },
            { DownloadService, () => new Android.App.DownloadManager() },
            { WindowService, () => new Android.Views.WindowManager() },
        };

        public Java.Lang.Object GetSystemService(string name)
        {
            lock (services)
            {
                if (!services.TryGetValue(name, out var service) && serviceFactories.TryGetValue(name, out var create))
                {
                    service = create();
                    services[name] = service;
                }
                return service;
            }
        }

        public Context ApplicationContext
        {
            get { return Android.App.Application.Context; }
        }

        public string PackageName
        {
            get { return PackageManager.Current.PackageName; }
        }

        public PackageManager PackageManager
        {
            get { return PackageManager.Current; }
        }

        public ApplicationInfo ApplicationInfo
        {
            get { return PackageManager.Current.ApplicationInfo; }
        }

        public Resources Resources
        {
            get { return Resources.System; }
        }

        public ContentResolver ContentResolver
        {
            get { return ContentResolver.Instance; }
        }

        public string GetString(int resId)
        {
            return Resources.GetString(resId);
        }

        /// <summary>
        /// The resource ID is not checked here, so any number gives a Drawable; Android throws
        /// Resources.NotFoundException for an ID that names no drawable.
        /// </summary>
        public Android.Graphics.Drawables.Drawable GetDrawable(int resId)
        {
            return new Android.Graphics.Drawables.Drawable(resId);
        }

        public Permission CheckSelfPermission(string permission)
        {
            return Host.Granted.Contains(permission) ? Permission.Granted : Permission.Denied;
        }

        public void StartActivity(Intent intent)
        {
            Host.StartActivity(intent);
        }

        public void StartForegroundService(Intent service)
        {
            Host.StartService(service);
        }
    }

    public class ContentResolver
    {
        public static readonly ContentResolver Instance = new ContentResolver();
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x4000000,
        NewTask = 0x10000000,
        SingleTop = 0x20000000
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";

        private readonly Dictionary<string, string> extras = new Dictionary<string, string>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        /// <summary>
        /// The context is ignored and only the type is kept; on Android the context supplies the
        /// package name of the component the intent names.
        /// </summary>
        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        public Intent(Context packageContext, Java.Lang.Class cls)
        {
            Component = cls.Type;
        }

        public string Action { get; set; }
        public Type Component { get; set; }
        public ActivityFlags Flags { get; set; }
        public Android.Net.Uri Data { get; set; }
        public List<string> Categories { get; } = new List<string>();

        public string DataString
        {
            get { return Data?.ToString(); }
        }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent AddCategory(string category)
        {
            Categories.Add(category);
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name)
        {
            return extras.TryGetValue(name, out var value) ? value : null;
        }

        public override string ToString()
        {
            return "Intent { " + Action + " " + Component?.Name + " " + Data + " " + string.Join(" ", extras.Select(e => e.Key + "=" + e.Value)) + " }";
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class ActivityNotFoundException : Exception
    {
    }

    public class ClipboardManager : Java.Lang.Object
    {
        public ClipData PrimaryClip { get; set; }
    }

    public class ClipData : Java.Lang.Object
    {
        private readonly List<Item> items = new List<Item>();

        /// <summary>
        /// The label is dropped here; Android keeps it in the clip's description.
        /// </summary>
        public static ClipData NewPlainText(string label, string text)
        {
            var clip = new ClipData();
            clip.items.Add(new Item { Text = text });
            return clip;
        }

        public Item GetItemAt(int index)
        {
            return items[index];
        }

        public class Item
        {
            public string Text { get; set; }
        }
    }

    public interface ISharedPreferences
    {
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        void Apply();
        bool Commit();
    }

    /// <summary>
    /// Preferences kept in the host's data folder; edits take effect on Apply or Commit.
    /// </summary>
    internal class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        private readonly string name;
        private readonly Dictionary<string, string> pending = new Dictionary<string, string>();

        public SharedPreferences(string name)
        {
            this.name = name;
        }

        public bool GetBoolean(string key, bool defValue)
        {
            var store = Host.Store(name);
            lock (store)
                return store.TryGetValue(key, out var value) ? value == "true" : defValue;
        }

        public ISharedPreferencesEditor Edit()
        {
            return new SharedPreferences(name);
        }

        public ISharedPreferencesEditor PutBoolean(string key, bool value)
        {
            pending[key] = value ? "true" : "false";
            return this;
        }

        /// <summary>
        /// Apply writes to the host store and saves at once, the same as Commit; on Android Apply
        /// changes the in-memory values at once but writes to disk in the background.
        /// </summary>
        public void Apply()
        {
            Commit();
        }

        /// <summary>
        /// Returns true whatever happens in Host.Save, whereas Android's Commit returns false when
        /// writing to storage fails.
        /// </summary>
        public bool Commit()
        {
            var store = Host.Store(name);
            lock (store)
            {
                foreach (var entry in pending)
                    store[entry.Key] = entry.Value;
            }
            Host.Save(name);
            return true;
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum PackageInfoFlags
    {
        Activities = 1
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public class PackageInfo
    {
        public string PackageName { get; set; }
        public int VersionCode { get; set; }
        public string VersionName { get; set; }
    }

    public class ApplicationInfo
    {
        public int Icon { get; set; }
        public string Label { get; set; }

        public string LoadLabel(PackageManager pm)
        {
            return Label;
        }
    }

    public class PackageManager
    {
        public static PackageManager Current { get; set; } = new PackageManager("app", 1, "1.0", "app", 0);

        private readonly PackageInfo info;

        public PackageManager(string packageName, int versionCode, string versionName, string label, int icon)
        {
            info = new PackageInfo { PackageName = packageName, VersionCode = versionCode, VersionName = versionName };
            ApplicationInfo = new ApplicationInfo { Icon = icon, Label = label };
        }

        public string PackageName
        {
            get { return info.PackageName; }
        }

        public ApplicationInfo ApplicationInfo { get; }

        /// <summary>
        /// Only this app is installed; any other package is not found.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != info.PackageName)
                throw new NameNotFoundException();
            return info;
        }

        /// <summary>
        /// For any package other than this app this stub still returns an intent, with a null
        /// Component; Android returns null when the package is not installed or has no launcher
        /// activity.
        /// </summary>
        public Intent GetLaunchIntentForPackage(string packageName)
        {
            var intent = new Intent(Intent.ActionMain);
            intent.Component = packageName == info.PackageName ? Host.LauncherActivity : null;
            return intent;
        }

        public class NameNotFoundException : Exception
        {
        }
    }
}

namespace Android.Content.Res
{
    public enum Orientation
    {
        Undefined = 0,
        Portrait = 1,
        Landscape = 2
    }

    public class Configuration
    {
        public Orientation Orientation { get; set; } = Orientation.Portrait;
    }

    public class DisplayMetrics
    {
        public float Density { get; set; } = 1f;
    }

    public class Resources
    {
        public static readonly Resources System = new Resources();

        public Configuration Configuration { get; } = new Configuration();
        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

        public string GetString(int id)
        {
            if (!Host.Strings.TryGetValue(id, out var text))
                throw new NotFoundException("String resource ID #0x" + id.ToString("x"));
            return text;
        }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        public static Android.Content.ISharedPreferences GetDefaultSharedPreferences(Android.Content.Context context)
        {
            return new Android.Content.SharedPreferences(context.PackageName + "_preferences");
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";

        public static class System
        {
            public static readonly Dictionary<string, int> Values = new Dictionary<string, int>();

            /// <summary>
            /// The resolver is ignored and values come only from the static Values dictionary, not
            /// from the system settings provider that Android reads.
            /// </summary>
            public static int GetInt(Android.Content.ContentResolver resolver, string name, int def)
            {
                return Values.TryGetValue(name, out var value) ? value : def;
            }
        }
    }
}
