using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;

namespace TallaLio.Android
{
    /// <summary>
    /// Started by a push on API levels above 28, where the app may not start an activity from the
    /// background: its foreground notification opens the app woken by push, and its answer action
    /// also asks for the call to be answered once it rings. MainActivity.OnResume stops it.
    /// </summary>
    [Service(Exported = false)]
    public class IncomingCallService : Service
    {
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            if (CallHandler.IncomingCallServices == null)
            {
                CallHandler.IncomingCallServices = new List<IncomingCallService>();
            }
            CallHandler.IncomingCallServices.Add(this);

            var pendingIntentFlags = PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable;
            var openIntent = new Intent(this, typeof(MainActivity));
            openIntent.AddFlags(ActivityFlags.NewTask);
            openIntent.PutExtra("WebviewActivityExtraData", "wakeup!");
            var openPendingIntent = PendingIntent.GetActivity(this, 0, openIntent, pendingIntentFlags);

            var answerIntent = new Intent(this, typeof(MainActivity));
            answerIntent.AddFlags(ActivityFlags.NewTask);
            answerIntent.PutExtra("WebviewActivityExtraData", "wakeup!");
            answerIntent.PutExtra("IncomingCallServiceExtraData", "answer");
            var answerPendingIntent = PendingIntent.GetActivity(this, 1, answerIntent, pendingIntentFlags);

            var notification = new NotificationCompat.Builder(this, "call")
                .SetSmallIcon(Resource.Drawable.outline_phone_24)
                .SetContentTitle(GetString(Resource.String.incoming_call))
                .SetContentText(GetString(Resource.String.appname))
                .SetPriority(NotificationCompat.PriorityMax)
                .SetContentIntent(openPendingIntent)
                .SetFullScreenIntent(openPendingIntent, true)
                .AddAction(Resource.Drawable.outline_phone_24, GetString(Resource.String.notif_answer), answerPendingIntent)
                .Build();

            StartForeground(CallHandler.IncomingCallServiceNotificationId, notification);
            return StartCommandResult.NotSticky;
        }
    }
}
