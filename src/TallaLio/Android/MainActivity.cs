/*
 * Keeps a push token flowing to the shared WebviewActivity and turns data-only push messages into
 * either a call wake-up or a message notification. OnCreate prepares window and app settings
 * before the base webview setup runs, then, when Play Services is present, fetches the current
 * token in the background and hands it to UpdatePushToken. Later token refreshes reach the same
 * method through WebviewActivity.GetInstance() from either service. A push with action "register"
 * starts IncomingCallService or relaunches MainActivity, a "new_message" alert becomes a
 * notification whose tap reopens MainActivity, and OnResume takes running incoming-call services
 * out of the foreground.
 */
using System;
using Android.App;
using Android.OS;
using Android.Content;
using Android.Content.PM;
using Firebase.Iid;
using Android.Media;
using Android;
using Android.Views;
using Firebase.Messaging;
using System.Collections.Generic;
using AndroidX.Core.App;
using Android.Runtime;
using Android.Gms.Extensions;
using Android.Gms.Common;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;


namespace TallaLio.Android
{
    /// <summary>
    /// SingleTask keeps one instance, so notification taps and links in the urlscheme reuse it, and
    /// the declared ConfigChanges mean rotation or resizing does not recreate the activity.
    /// </summary>
    [Activity(Label = "@string/appname", LaunchMode = LaunchMode.SingleTask, Theme = "@style/AppTheme.brilanor", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, HardwareAccelerated = true, WindowSoftInputMode = SoftInput.AdjustResize, Icon = "@drawable/brilanor_icon", Exported = true)]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataScheme = "@string/urlscheme")]
    public class MainActivity : WebviewActivity
    {
        // Set only at the end of a successful OnCreate; later calls on the same instance return at
        // once instead of repeating setup, AppCenter start and the token fetch.
        private bool created = false;

        // Runs without being awaited: OnCreate goes on as soon as the first await is reached.
        // Exceptions after that await never reach the caller's try block, so the method catches
        // and logs them itself.
        async static void GetPushToken(MainActivity ma) {
            try {
                var token = await FirebaseMessaging.Instance.GetToken();
                // An empty or null token is dropped, so UpdatePushToken only ever receives a
                // non-empty string.
                if(token != null && !token.ToString().Equals("")) {
                    System.Console.WriteLine("we have a token...");
                    ma.UpdatePushToken(token.ToString());
                }
            } catch(Exception e) {
                System.Console.WriteLine(e);
            }
        }
        // Returns true only for ConnectionResult.Success; any other code is only logged, as its
        // readable error text when the user could resolve it or as unsupported otherwise, and no
        // dialog is shown.
        public bool IsPlayServicesAvailable()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(global::Android.App.Application.Context);
            if (resultCode != ConnectionResult.Success)
            {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                    System.Console.WriteLine(GoogleApiAvailability.Instance.GetErrorString(resultCode));
                else
                {
                    System.Console.WriteLine("Sorry, this device is not supported");
                }
                return false;
            }
            else 
            {
                System.Console.WriteLine("Google Play Services is available.");
                return true;
            }
        }

        // The window flag and the no-title feature are set before base.OnCreate, because Android
        // accepts RequestWindowFeature only before content is set. The key, useConfigChooser,
        // appidentifier and AppLabel are also assigned before the base setup runs.
        protected override void OnCreate(Bundle bundle)
        {
            System.Console.WriteLine("OnCreate");
            if (created)
            {
                return;
            }
            Window.ClearFlags(WindowManagerFlags.Fullscreen);
            RequestWindowFeature(WindowFeatures.NoTitle);
            apikey = "YOUR_API_KEY";
            string appcenterkey = "YOUR_APPCENTER_APP_SECRET";
            useConfigChooser = false;
            if (appcenterkey != null) 
            {
                // Starts AppCenter with its Analytics and Crashes modules under the app secret.
                AppCenter.Start(appcenterkey, typeof(Analytics), typeof(Crashes));
            }
            
            this.appidentifier = global::Android.App.Application.Context.PackageName;
            this.AppLabel = this.Resources.GetString(Resource.String.jitsiappname);
            base.OnCreate(bundle);
            // Without Play Services no token is requested here, and the app relies on the services
            // below to deliver one.
            if(IsPlayServicesAvailable()) {
                try 
                {
                    GetPushToken(this);
                }catch (Exception e) {
                    System.Console.WriteLine(e);
                }
            }
            // Reached only if nothing above threw, so a failed start leaves the guard false and a
            // later OnCreate retries the whole setup.
            created = true;
        }
        // Each time the activity comes forward, every incoming-call service listed in CallHandler
        // is taken out of the foreground, and StopForeground(true) also removes its notification.
        // Errors are logged so that resuming is never interrupted.
        protected override void OnResume()
        {
            base.OnResume();
            try {
                if(CallHandler.IncomingCallServices != null) {
                    foreach(var service in CallHandler.IncomingCallServices) {
                        service.StopForeground(true);
                    }
                }
                
            } catch(Exception e) {
                System.Console.WriteLine(e);
            }
        }
    }

    /// <summary>
    /// Receives instance-ID refresh events and forwards a non-empty refreshed token.
    /// </summary>
    [Service(Exported = false), IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class MyFirebaseIIDService : FirebaseInstanceIdService
    {
        const string TAG = "MyFirebaseIIDService";
        public override void OnTokenRefresh()
        {

            var refreshedToken = FirebaseInstanceId.Instance.Token;
            if (refreshedToken != null && !refreshedToken.Equals("")) {
                global::Android.Util.Log.Debug(TAG, "Refreshed token: " + refreshedToken);
                SendRegistrationToServer(refreshedToken);
            }
            
        }

        void SendRegistrationToServer(string token)
        {
            // Delivers the token to the same UpdatePushToken that MainActivity uses at start, on
            // whatever instance GetInstance returns.
            WebviewActivity.GetInstance().UpdatePushToken(token);
        }
    }
    /// <summary>
    /// Handles incoming messages and new-token events. The extra boot filter only declares the
    /// action for this service.
    /// </summary>
    [Service(Exported = false), IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    [IntentFilter(new[] {"android.intent.action.BOOT_COMPLETED"})]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        const string TAG = "MyFirebaseMessagingService";

        // The base call runs first. Any exception while forwarding the token is logged so the
        // service callback itself does not fail.
        public override void OnNewToken(String token)
        {
            base.OnNewToken(token);
            try 
            {
            if(token != null && !token.Equals("")) {
                WebviewActivity.GetInstance().UpdatePushToken(token);
            }
            } catch (Exception e) {
                System.Console.WriteLine(e);
            }
        }
        // Only the data payload is read. A "register" action returns before the alert check, so
        // such a push never also posts a notification, while any other action falls through to the
        // alert handling.
        public override void OnMessageReceived(RemoteMessage remoteMessage)
        {
            System.Console.WriteLine("received push!");

            foreach(KeyValuePair<string, string> entry in remoteMessage.Data)
            {
                System.Console.WriteLine(entry);
            }

            if(remoteMessage.Data.ContainsKey("action")) 
            {
                string action = remoteMessage.Data["action"];
                System.Console.WriteLine("action: " + action);

                if(action.Equals("register")) 
                {
                    // Above P, that is Android 10 and later, the call is raised through
                    // IncomingCallService as a foreground service. On P and earlier MainActivity
                    // is started directly, and NewTask is needed because a service has no task of
                    // its own to start an activity in.
                    if (global::Android.OS.Build.VERSION.SdkInt > BuildVersionCodes.P) 
                    {
                        Intent service = new Intent(this, typeof(IncomingCallService));
                        this.StartForegroundService(service);
                    }
                    else 
                    {
                    Intent newintent = new Intent(this, typeof(MainActivity));
                    newintent.AddFlags(ActivityFlags.NewTask);

                    newintent.PutExtra("WebviewActivityExtraData", "wakeup!");

                    this.StartActivity(newintent);
                    }
                    return;
                }
            }

            if(remoteMessage.Data.ContainsKey("c-alert-type"))
            {
                if(remoteMessage.Data["c-alert-type"] == "new_message") 
                {
                    // Every message uses the same id, so notifications differ only by tag. Two
                    // pushes with c-alert-tag "a" and "b" show side by side, while a second "a",
                    // or two pushes without a tag (both "tag"), replaces the first.
                    var notificationId = 2222;
                    var tag = "tag";
                    string message = remoteMessage.Data.ContainsKey("c-alert-body") ? remoteMessage.Data["c-alert-body"] : null;
                    // A new_message alert without c-alert-body posts nothing.
                    if (message != null)
                    {
                        if(remoteMessage.Data.ContainsKey("c-alert-tag")) {
                            tag = remoteMessage.Data["c-alert-tag"];
                        }

                        string title = "Meddelande";
                        if(remoteMessage.Data.ContainsKey("c-alert-title")) {
                            title = remoteMessage.Data["c-alert-title"];
                        }

                        string channelname = "Meddelanden";
                        if(remoteMessage.Data.ContainsKey("c-alert-channelname")) {
                            channelname = remoteMessage.Data["c-alert-channelname"];
                        }
                        // The channel id falls back to the channel name. With only
                        // c-alert-channelname "Chat", both id and name become "Chat", so each
                        // distinct name creates a channel of its own.
                        string channelid = channelname;
                        if(remoteMessage.Data.ContainsKey("c-alert-channelid")) {
                            channelid = remoteMessage.Data["c-alert-channelid"];
                        }
                        string channeldescription = "";
                        if(remoteMessage.Data.ContainsKey("c-alert-channeldescription")) {
                            channeldescription = remoteMessage.Data["c-alert-channeldescription"];
                        }

                        // Uses the app's own launcher icon, and OPEN_PAGE_Messages becomes the
                        // intent action that MainActivity receives on tap.
                        SendNotification(this.ApplicationInfo.Icon, title, message, "OPEN_PAGE_Messages", notificationId, tag, channelid, channelname, channeldescription);
                    }
                }
            }
        
        }

        // Builds an intent back to MainActivity with ClearTop and the optional action, then wraps
        // it in a one-shot PendingIntent. On Android O and later it makes sure the channel exists
        // before posting; earlier versions post without a channel. An empty tag posts by id alone,
        // any other tag posts by tag and id.
        void SendNotification(int icon, string title, string message, string action, int notificationId, string tag, string channelid, string channelname, string channeldescription)
        {
            var intent = new Intent(this, typeof(MainActivity));
            intent.AddFlags(ActivityFlags.ClearTop);
            if (!string.IsNullOrEmpty(action))
            {
                intent.SetAction(action);
            }
           
            // OneShot lets the pending intent fire once. FLAG_IMMUTABLE exists from API 23 and is
            // added there, since Android 12 requires every pending intent to declare its
            // mutability.
            var pendingIntentFlags = PendingIntentFlags.OneShot;
            if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                pendingIntentFlags |= PendingIntentFlags.Immutable;
            }

            // The tag is the request code, so each message notification has a pending intent of its
            // own, and a tap on one leaves the others usable.
            var pendingIntent = PendingIntent.GetActivity(this, tag.GetHashCode(), intent, pendingIntentFlags);
            var notificationManager = (NotificationManager)this.GetSystemService(Context.NotificationService);

            if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O) 
            {
                Java.Lang.ICharSequence name = new Java.Lang.String(channelname);
                // Importance applicable to all the notifications in this Channel
                NotificationImportance importance = NotificationImportance.Default;
                //Notification channel should only be created for devices running Android 26 (Oreo) or later.
                NotificationChannel nChannel = new NotificationChannel(channelid, name, importance);
                // Creating a channel whose id already exists leaves its user settings intact and
                // only updates name and description, so running this for every notification is
                // harmless.
                nChannel.Description = channeldescription;
                nChannel.SetShowBadge(true);
                notificationManager.CreateNotificationChannel(nChannel);
                // Create a Notification object
                var noti = new NotificationCompat.Builder(this, channelid)
                .SetNumber(1)
                .SetSmallIcon(icon)
                .SetContentTitle(title)
                .SetContentText(message)
                .SetAutoCancel(true)
                // Set the sound
                .SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification))
                .SetContentIntent(pendingIntent);
                // Finally, publish the notification
                if(string.IsNullOrEmpty(tag)) 
                {
                    notificationManager.Notify(notificationId, noti.Build());
                }
                else 
                {
                    notificationManager.Notify(tag, notificationId, noti.Build());
                }
            }
            else 
            {
                // Below O there are no channels, so the sound and defaults set on this builder are
                // what the notification uses; on O and later the channel's settings govern sound
                // and importance.
                var noti = new NotificationCompat.Builder(this)
                .SetNumber(1)
                .SetSmallIcon(icon)
                .SetContentTitle(title)
                .SetContentText(message)
                .SetAutoCancel(true)
                // Set the sound
                .SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification))
                .SetContentIntent(pendingIntent);
                // Finally, publish the notification
                if(string.IsNullOrEmpty(tag)) 
                {
                    notificationManager.Notify(notificationId, noti.Build());
                }
                else 
                {
                    notificationManager.Notify(tag, notificationId, noti.Build());
                }
            }
            
        }
    }
}
