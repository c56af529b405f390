// Stand-in for AndroidX.Core (NotificationCompat, NotificationManagerCompat, ActivityCompat):
// notifications are built as plain Notification objects for the stand-in tray.
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Stubs;

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public const int PriorityMax = 2;

        public class Builder
        {
            private readonly Notification notification = new Notification();

            public Builder(Context context, string channelId)
            {
                notification.ChannelId = channelId;
            }

            public Builder(Context context)
            {
            }

            public Builder SetNumber(int number)
            {
                notification.Number = number;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                notification.SmallIcon = icon;
                return this;
            }

            public Builder SetContentTitle(string title)
            {
                notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                notification.Text = text;
                return this;
            }

            public Builder SetAutoCancel(bool autoCancel)
            {
                notification.AutoCancel = autoCancel;
                return this;
            }

            public Builder SetOngoing(bool ongoing)
            {
                notification.Ongoing = ongoing;
                return this;
            }

            public Builder SetPriority(int priority)
            {
                notification.Priority = priority;
                return this;
            }

            public Builder SetSound(Android.Net.Uri sound)
            {
                notification.Sound = sound;
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                notification.ContentIntent = intent;
                return this;
            }

            public Builder SetFullScreenIntent(PendingIntent intent, bool highPriority)
            {
                // The highPriority argument is ignored here; NotificationCompat uses it to set the
                // notification's high-priority flag.
                notification.FullScreenIntent = intent;
                return this;
            }

            public Builder AddAction(int icon, string title, PendingIntent intent)
            {
                notification.Actions.Add((icon, title, intent));
                return this;
            }

            public Notification Build()
            {
                // Every call returns the same Notification that the setters write into, so a later
                // setter call changes a notification already built; NotificationCompat builds a
                // new Notification on each call.
                return notification;
            }
        }
    }

    public class NotificationManagerCompat
    {
        /// <summary>
        /// The user's switch for this app's notifications in the system settings.
        /// </summary>
        public static bool Enabled { get; set; } = true;

        public static NotificationManagerCompat From(Context context)
        {
            return new NotificationManagerCompat();
        }

        public bool AreNotificationsEnabled()
        {
            return Enabled;
        }
    }

    public static class ActivityCompat
    {
        /// <summary>
        /// True after the user's first denial, as on a device; after the second it is denied for
        /// good and no rationale is shown.
        /// </summary>
        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission)
        {
            return !Host.Granted.Contains(permission) && Host.Denials.GetValueOrDefault(permission) == 1;
        }
    }
}
