// Stand-in for Mono.Android's Android.App and Android.Manifest: activities, services, the
// application context, dialogs, the notification tray, pending intents and the download manager.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Stubs;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.App
{
    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }
        public Window Window { get; } = new Window();
        public Android.Media.Stream VolumeControlStream { get; set; }
        public bool ShowWhenLocked { get; private set; }
        public bool TurnScreenOn { get; private set; }
        public bool IsFinishing { get; internal set; }
        public bool IsResumed { get; internal set; }
        public View ContentView { get; private set; }

        /// <summary>
        /// The window's content frame: the content view and the views added over it.
        /// </summary>
        public ViewGroup ContentFrame { get; }

        public Activity()
        {
            ContentFrame = new Android.Widget.FrameLayout(this);
        }

        public Java.Lang.Class Class
        {
            get { return new Java.Lang.Class(GetType()); }
        }

        public LayoutInflater LayoutInflater
        {
            get { return new LayoutInflater(this); }
        }

        protected internal virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected internal virtual void OnResume()
        {
        }

        protected internal virtual void OnPause()
        {
        }

        protected internal virtual void OnStop()
        {
        }

        protected internal virtual void OnNewIntent(Intent intent)
        {
        }

        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        /// <summary>
        /// Only the new orientation reaches Resources.Configuration, and only through this base
        /// call. On Android the system updates the whole configuration before the callback, so an
        /// override that skips base still sees it there.
        /// </summary>
        public virtual void OnConfigurationChanged(Configuration newConfig)
        {
            Resources.Configuration.Orientation = newConfig.Orientation;
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public void Finish()
        {
            IsFinishing = true;
            Host.Background(this);
        }

        /// <summary>
        /// Always returns true, whatever the feature and whenever it is called. Android throws when
        /// a feature is requested after content is added.
        /// </summary>
        public bool RequestWindowFeature(WindowFeatures featureId)
        {
            Window.Features.Add(featureId);
            return true;
        }

        public void SetShowWhenLocked(bool showWhenLocked)
        {
            ShowWhenLocked = showWhenLocked;
        }

        public void SetTurnScreenOn(bool turnScreenOn)
        {
            TurnScreenOn = turnScreenOn;
        }

        public void RunOnUiThread(Action action)
        {
            Host.RunOnMain(action);
        }

        public void SetContentView(View view)
        {
            ContentFrame.RemoveAllViews();
            ContentFrame.AddView(view);
            ContentView = view;
        }

        public void AddContentView(View view, ViewGroup.LayoutParams @params)
        {
            view.LayoutParameters = @params;
            ContentFrame.AddView(view);
        }

        public View FindViewById(int id)
        {
            return ContentFrame.FindViewById(id);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewById(id);
        }

        /// <summary>
        /// Leaves a prompt for the host's user; the answer comes back as OnRequestPermissionsResult.
        /// </summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Host.RequestPermissions(this, permissions, requestCode);
        }

        /// <summary>
        /// The host's other app (file chooser) gets the intent; its result comes back through
        /// OnActivityResult.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            lock (Host.ActivityResultRequests)
                Host.ActivityResultRequests.Add((this, intent, requestCode));
        }
    }

    public class AlertDialog : Java.Lang.Object
    {
        public static readonly List<AlertDialog> Shown = new List<AlertDialog>();

        public string Title { get; private set; }
        public string Message { get; private set; }
        public bool Cancelable { get; private set; }
        public View View { get; private set; }
        public bool Showing { get; private set; }
        public readonly Dictionary<string, EventHandler<DialogClickEventArgs>> Buttons = new Dictionary<string, EventHandler<DialogClickEventArgs>>();

        public void Dismiss()
        {
            Showing = false;
        }

        /// <summary>
        /// The user taps one of the dialog's buttons by its text.
        /// </summary>
        public void Tap(string button)
        {
            Showing = false;
            Buttons[button]?.Invoke(this, new DialogClickEventArgs());
        }

        public class Builder
        {
            private readonly AlertDialog dialog = new AlertDialog();

            public Builder(Context context)
            {
            }

            public Builder SetTitle(string title)
            {
                dialog.Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                dialog.Message = message;
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                dialog.Cancelable = cancelable;
                return this;
            }

            public Builder SetView(View view)
            {
                dialog.View = view;
                return this;
            }

            /// <summary>
            /// Positive and negative buttons share one map keyed by their text. A negative button
            /// with the positive one's text replaces it, and two positive calls with different
            /// texts leave two buttons. Android keeps one slot per button kind, so a second
            /// SetPositiveButton replaces the first.
            /// </summary>
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.Buttons[text] = handler;
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.Buttons[text] = handler;
                return this;
            }

            public AlertDialog Show()
            {
                dialog.Showing = true;
                lock (Shown)
                    Shown.Add(dialog);
                return dialog;
            }
        }
    }

    public class DialogClickEventArgs : EventArgs
    {
    }

    public enum NotificationImportance
    {
        Default = 3,
        High = 4
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public NotificationChannel(string id, Java.Lang.ICharSequence name, NotificationImportance importance) : this(id, name?.ToString(), importance)
        {
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public string Description { get; set; }
        public string Group { get; set; }
        public Android.Net.Uri Sound { get; private set; }
        public bool ShowBadge { get; private set; }

        /// <summary>
        /// Only the URI is kept. The audio attributes, which Android stores on the channel, are
        /// ignored here.
        /// </summary>
        public void SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes audioAttributes)
        {
            Sound = sound;
        }

        public void SetShowBadge(bool showBadge)
        {
            ShowBadge = showBadge;
        }
    }

    public class NotificationChannelGroup : Java.Lang.Object
    {
        public NotificationChannelGroup(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
    }

    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; set; }
        public int SmallIcon { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public int Number { get; set; }
        public bool AutoCancel { get; set; }
        public bool Ongoing { get; set; }
        public int Priority { get; set; }
        public Android.Net.Uri Sound { get; set; }
        public PendingIntent ContentIntent { get; set; }
        public PendingIntent FullScreenIntent { get; set; }
        public List<(int Icon, string Title, PendingIntent Intent)> Actions { get; } = new List<(int, string, PendingIntent)>();

        public override string ToString()
        {
            return "[" + ChannelId + "] " + Title + ": " + Text + (Actions.Count > 0 ? " {" + string.Join(", ", Actions.Select(a => a.Title)) + "}" : "");
        }
    }

    /// <summary>
    /// The notification tray: posted notifications by tag and id.
    /// </summary>
    public class NotificationManager : Java.Lang.Object
    {
        public readonly Dictionary<(string Tag, int Id), Notification> Posted = new Dictionary<(string, int), Notification>();
        public readonly Dictionary<string, NotificationChannel> Channels = new Dictionary<string, NotificationChannel>();
        public readonly Dictionary<string, NotificationChannelGroup> Groups = new Dictionary<string, NotificationChannelGroup>();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (Posted)
                Channels[channel.Id] = channel;
        }

        public void CreateNotificationChannelGroup(NotificationChannelGroup group)
        {
            lock (Posted)
                Groups[group.Id] = group;
        }

        public void Notify(int id, Notification notification)
        {
            Notify(null, id, notification);
        }

        public void Notify(string tag, int id, Notification notification)
        {
            lock (Posted)
                Posted[(tag, id)] = notification;
        }

        public void Cancel(int id)
        {
            Cancel(null, id);
        }

        public void Cancel(string tag, int id)
        {
            lock (Posted)
                Posted.Remove((tag, id));
        }

        public void CancelAll()
        {
            lock (Posted)
                Posted.Clear();
        }

        /// <summary>
        /// The user taps a notification, or one of its actions by title.
        /// </summary>
        public void Tap(string tag, int id, string action = null)
        {
            Notification notification;
            lock (Posted)
                notification = Posted[(tag, id)];
            var intent = action == null ? notification.ContentIntent : notification.Actions.First(a => a.Title == action).Intent;
            if (notification.AutoCancel)
                Cancel(tag, id);
            intent?.Send();
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000,
        UpdateCurrent = 0x8000000,
        Immutable = 0x4000000
    }

    public class PendingIntent : Java.Lang.Object
    {
        public Intent Intent { get; private set; }
        public PendingIntentFlags Flags { get; private set; }
        private bool sent;
        private static readonly Dictionary<string, PendingIntent> Slots = new Dictionary<string, PendingIntent>();

        /// <summary>
        /// As on Android: the same request code and flags with an equal intent (action, data,
        /// component) give the same pending intent until it is used up (a one-shot one, once
        /// sent); UpdateCurrent hands it the new intent's extras.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            string key = requestCode + " " + (flags & ~PendingIntentFlags.UpdateCurrent) + " " + intent.Action + " " + intent.Data + " " + intent.Component;
            lock (Slots)
            {
                if (!Slots.TryGetValue(key, out var pending) || pending.sent && flags.HasFlag(PendingIntentFlags.OneShot))
                    Slots[key] = pending = new PendingIntent { Intent = intent, Flags = flags };
                else if (flags.HasFlag(PendingIntentFlags.UpdateCurrent))
                    pending.Intent = intent;
                return pending;
            }
        }

        public void Send()
        {
            if (sent && Flags.HasFlag(PendingIntentFlags.OneShot))
                return;
            sent = true;
            Host.StartActivity(Intent);
        }
    }

    public enum StartCommandResult
    {
        NotSticky = 2,
        Sticky = 1
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1
    }

    public abstract class Service : Context
    {
        public int ForegroundId { get; private set; }

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public abstract IBinder OnBind(Intent intent);

        public void StartForeground(int id, Notification notification)
        {
            ForegroundId = id;
            ((NotificationManager)GetSystemService(NotificationService)).Notify(id, notification);
        }

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification && ForegroundId != 0)
                ((NotificationManager)GetSystemService(NotificationService)).Cancel(ForegroundId);
            ForegroundId = 0;
        }
    }

    public enum DownloadVisibility
    {
        Visible = 0,
        VisibleNotifyCompleted = 1
    }

    public class DownloadManager : Java.Lang.Object
    {
        public readonly List<Request> Queue = new List<Request>();

        /// <summary>
        /// Nothing is downloaded: the request is only appended, and the id returned is the queue's
        /// new length, so the first enqueue returns 1. Android fetches the file and assigns the id
        /// itself.
        /// </summary>
        public long Enqueue(Request request)
        {
            lock (Queue)
            {
                Queue.Add(request);
                return Queue.Count;
            }
        }

        public class Request
        {
            public Request(Android.Net.Uri uri)
            {
                Uri = uri;
            }

            public Android.Net.Uri Uri { get; }
            public bool ScannedByMediaScanner { get; private set; }
            public DownloadVisibility Visibility { get; private set; }

            public void AllowScanningByMediaScanner()
            {
                ScannedByMediaScanner = true;
            }

            public Request SetNotificationVisibility(DownloadVisibility visibility)
            {
                Visibility = visibility;
                return this;
            }
        }
    }

    public class ActionBar
    {
        public class LayoutParams : ViewGroup.MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool HardwareAccelerated { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
        public string Icon { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
        public string Name { get; set; }
        public string Label { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
    }
}
