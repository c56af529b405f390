/*
 * Handles Android runtime permissions for the web-view activity. It requests camera, microphone,
 * notification and storage permissions and reports their status to the page as JSON. Each method
 * works on the activity returned by WebviewActivity.GetInstance(). CheckPermissions uses request
 * code 2, AskingForExternalStoragePermission uses 5, and RequestPermission(string) uses 101–103.
 * RequestPermission(string[], callback) picks a random code and keeps the callback in a static
 * dictionary until ConsumeWaitingResult is called with that code. All state is static and shared
 * by every caller.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android;
using Android.Views;
using Android.OS;
using Android.Preferences;
using Android.Runtime;

using Newtonsoft.Json;

using AndroidX.Core.App;

using System.Collections;
using System.Collections.Generic;

namespace TallaLio.Android
{
    public static class Permissions
    {
        /// <summary>
        /// Fixed request codes. The activity's permission-result handler sees them in grantResults
        /// callbacks, and they sit below the 1000000 floor of the random codes, so they never clash
        /// with the callback dictionary.
        /// </summary>
        public const int REQUEST_MIC_CAMERA_PERMISSIONS = 2;
        public const int REQUEST_EXTERNAL_STORAGE_PERMISSION = 5;
        public const int JS_REQUEST_MIC_PERMISSION = 101;
        public const int JS_REQUEST_CAMERA_PERMISSION = 102;
        public const int JS_REQUEST_NOTIFICATION_PERMISSION = 103;

        /// <summary>
        /// Promise id inserted into the handlePromise JavaScript call that answers a notification
        /// request below API 33. The caller must set it before calling
        /// RequestPermission("notifications").
        /// </summary>
        public static string jsPromiseId = "";

        public delegate void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults);
        /// <summary>
        /// Pending callbacks keyed by their random request code. Each entry is removed when its
        /// result is consumed, so a result delivered twice runs its callback only once.
        /// </summary>
        private static Dictionary<int, OnRequestPermissionsResult> OnRequestPermissionsResultWaiting = new Dictionary<int, OnRequestPermissionsResult>();

        /// <summary>
        /// Checks Camera and Microphone permissions when activity starts (prompts user for permission).
        /// Do not use if webview has already loaded. Use for example from within activity startup.
        /// </summary>
        public static void CheckPermissions()
        {
            // Fetched before the SDK check, so the activity instance is looked up even on versions
            // that return early.
            WebviewActivity activity = WebviewActivity.GetInstance();
            // Below API 23 (Marshmallow), permissions are granted at install time and there is no
            // runtime dialog.
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            {
                return;
            }
            // Collects only the permissions still missing, so a user who granted both sees no
            // dialog, and one who granted the camera is asked for the microphone alone.
            ArrayList needPermissions = new ArrayList();
            string cameraPermission = Manifest.Permission.Camera;
            string micPermission = Manifest.Permission.RecordAudio;

            if (activity.CheckSelfPermission(cameraPermission) != global::Android.Content.PM.Permission.Granted)
            {
                needPermissions.Add(cameraPermission);
            }

            if (activity.CheckSelfPermission(micPermission) != global::Android.Content.PM.Permission.Granted)
            {
                needPermissions.Add(micPermission);
            }

            if (needPermissions.Count > 0)
            {
                string[] arr = new string[needPermissions.Count];
                for (int n = 0; n < needPermissions.Count; n++)
                {
                    arr[n] = (string)needPermissions[n];
                }

                // The result arrives asynchronously through the activity's permission callback
                // under code 2. This method does not wait for it.
                activity.RequestPermissions(arr,
                    REQUEST_MIC_CAMERA_PERMISSIONS);
            }
        }

        /// <summary>
        /// Checks if we have permissions for notifications, audio and video. Runtime permissions was requested in CheckPermissions() when starting the app.
        /// Permissions handled by this framework is denied, notAuthorized and authorized.
        /// </summary>
        /// <returns>a JSON object with the status of the notification, video and audio permissions</returns>
        public static string GetPermissionsStatusJson()
        {
            WebviewActivity activity = WebviewActivity.GetInstance();
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(activity);
            // Each flag defaults to false when its preference key has never been written.
            bool didAskForVideo = prefs.GetBoolean("askedForVideoPermission", false);
            bool didAskForAudio = prefs.GetBoolean("askedForAudioPermission", false);
            bool didAskForNotification = prefs.GetBoolean("askedForNotificationPermission", false);

            IDictionary<string, string> result = new Dictionary<string, string>();

            //all are granted in earlier versions
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            {
                // Pre-Marshmallow devices report all three as Authorized, because install-time
                // permissions cannot be withheld at runtime.
                result.Add("notifications", "Authorized");
                result.Add("video", "Authorized");
                result.Add("audio", "Authorized");
            }
            else
            {
                //check audio
                var micPermission = Manifest.Permission.RecordAudio;
                // A missing permission is split by the rationale flag. If the rationale is shown,
                // the user declined before but can be asked again, which gives NotAuthorized. If
                // no rationale is shown and the asked flag is set, further prompts will not
                // appear, which gives Denied. No rationale and no flag means the user was never
                // asked, which also gives NotAuthorized.
                if (activity.CheckSelfPermission(micPermission) != global::Android.Content.PM.Permission.Granted)
                {
                    if (!ActivityCompat.ShouldShowRequestPermissionRationale(activity, micPermission))
                    {
                        if (didAskForAudio)
                        {
                            result.Add("audio", "Denied");
                        }
                        else
                        {
                            result.Add("audio", "NotAuthorized");
                        }
                    }
                    else
                    {
                        result.Add("audio", "NotAuthorized");
                    }
                }
                else
                {
                    result.Add("audio", "Authorized");
                }

                //check video
                var cameraPermission = Manifest.Permission.Camera;
                // Same three-way rule as audio, using the camera permission and the
                // askedForVideoPermission flag.
                if (activity.CheckSelfPermission(cameraPermission) != global::Android.Content.PM.Permission.Granted)
                {
                    if (!ActivityCompat.ShouldShowRequestPermissionRationale(activity, cameraPermission))
                    {
                        if (didAskForVideo)
                        {
                            result.Add("video", "Denied");
                        }
                        else
                        {
                            result.Add("video", "NotAuthorized");
                        }
                    }
                    else
                    {
                        result.Add("video", "NotAuthorized");
                    }
                }
                else
                {
                    result.Add("video", "Authorized");
                }

                //check notifications, use NotificationManagerCompat.From() technique since this check is not about as simple as checking for a permission anymore. We also store a preference variable for requests...
               
                if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
                {
                    // From API 33 (Tiramisu), POST_NOTIFICATIONS is a runtime permission and
                    // follows the same rule as audio and video.
                    if (activity.CheckSelfPermission(Manifest.Permission.PostNotifications) != global::Android.Content.PM.Permission.Granted)
                    {
                        if (!ActivityCompat.ShouldShowRequestPermissionRationale(activity, Manifest.Permission.PostNotifications))
                        {
                            if(didAskForNotification) { result.Add("notifications", "Denied"); } else { result.Add("notifications", "NotAuthorized"); } 
                        }
                        else
                        {
                            result.Add("notifications", "NotAuthorized");
                        }
                    }
                    else
                    {
                        result.Add("notifications", "Authorized");
                    }
                } 
                else
                {
                    //not possible to check the permission (the unspecific POST_NOTIFICATIONS) in version below api 33, so
                    //NotificationManagerCompat is used to check status instead
                    bool AreNotificationsEnabled = NotificationManagerCompat.From(activity).AreNotificationsEnabled();
                    // Below API 33 there is no prompt that could change this, so a disabled state
                    // is final and maps to Denied rather than NotAuthorized.
                    if (AreNotificationsEnabled)
                    {
                        result.Add("notifications", "Authorized");
                    }
                    else
                    {
                        //since there is no possibility to get a notification permissions before api 33 (notifications were enabled by default) we return denied if the notification check fails.
                        result.Add("notifications", "Denied");
                    }
                     
                }
                
            }

            // Serialized as a flat object with the three keys, for example
            // {"audio":"Authorized","video":"NotAuthorized","notifications":"Denied"}.
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Request permissions explicitly from external webview app.
        /// </summary>
        /// <param name="permission"></param>
        public static void RequestPermission(string permission)
        {
            // Entry point for page-initiated requests. Results for audio and video come back
            // through the activity under codes 101 and 102, not from this method.
            WebviewActivity activity = WebviewActivity.GetInstance();
            ISharedPreferences preferences = PreferenceManager.GetDefaultSharedPreferences(activity);
            var prefEditor = preferences.Edit();
            // Records the ask under the key didAskForPermissions, which is a different key from
            // the askedFor… keys that GetPermissionsStatusJson reads.
            prefEditor.PutBoolean("didAskForPermissions", true);
            // Apply writes asynchronously and exists from Gingerbread. Commit is the synchronous
            // fallback for older versions.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Gingerbread)
            {
                prefEditor.Apply();
            }
            else
            {
                prefEditor.Commit();
            }
            string[] arr = new string[1];
            // Matched case-insensitively and tested independently, so an unrecognised name
            // requests nothing. A null argument throws at ToLower.
            if (permission.ToLower().Equals("audio"))
            {
                arr[0] = "android.permission.RECORD_AUDIO";
                activity.RequestPermissions(arr, JS_REQUEST_MIC_PERMISSION);
            }

            if (permission.ToLower().Equals("video"))
            {
                arr[0] = "android.permission.CAMERA";
                activity.RequestPermissions(arr, JS_REQUEST_CAMERA_PERMISSION);
            }

            if (permission.ToLower().Equals("notifications")) //post notifications
            {
                // Below API 33 no dialog is possible. The current enabled state is sent straight
                // to the page through handlePromise, with granted as the string "true" or "false"
                // and the stored jsPromiseId.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
                {
                    arr[0] = "android.permission.POST_NOTIFICATIONS";
                    activity.RequestPermissions(arr, JS_REQUEST_NOTIFICATION_PERMISSION);
                }
                else
                {
                    //not possible to check the permission (the unspecific POST_NOTIFICATIONS) in version below api 33, so
                    //NotificationManagerCompat is used to check status instead
                    bool AreNotificationsEnabled = NotificationManagerCompat.From(activity).AreNotificationsEnabled();
                    // notification callback
                    WebviewActivity.GetInstance().jsinterface?.ExecuteJS("handlePromise(\"" + jsPromiseId + "\",{\"permission\":\"notifications\",\"granted\":\"" + (AreNotificationsEnabled ? "true" : "false") + "\"},\"\")");
                }
            }
        }

        /// <summary>
        /// Registers the callback under a fresh seven-digit code: Random.Next excludes its upper
        /// bound, so the range is 1000000–9999998. The loop redraws until the code is not already
        /// pending.
        /// </summary>
        public static void RequestPermission(string[] parmissionArr, OnRequestPermissionsResult cb)
        {
            Random rnd = new Random();
            int requestCode = rnd.Next(1000000, 9999999);
            while (OnRequestPermissionsResultWaiting.ContainsKey(requestCode))   //Collision prevention
            {
                requestCode = rnd.Next(1000000, 9999999);
            }

            OnRequestPermissionsResultWaiting.Add(requestCode, cb);
            WebviewActivity.GetInstance().RequestPermissions(parmissionArr, requestCode);
        }

        //Consumes a waiting result.
        public static void ConsumeWaitingResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Removes the entry before invoking it, so the callback can start a new request
            // without finding its own stale entry. Codes with no entry, such as 2, 5 or 101–103,
            // are ignored.
            if (OnRequestPermissionsResultWaiting.ContainsKey(requestCode))
            {
                OnRequestPermissionsResult cb = OnRequestPermissionsResultWaiting[requestCode];
                OnRequestPermissionsResultWaiting.Remove(requestCode);
                cb(requestCode, permissions, grantResults);
            }
        }

        /// <summary>
        /// Returns true only when a request dialog was launched for the storage permission. It
        /// returns false below API 23 and when the permission is already granted. The grant result
        /// arrives later under code 5.
        /// </summary>
        public static bool AskingForExternalStoragePermission()
        {
 
            WebviewActivity activity = WebviewActivity.GetInstance();
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            {
                return false;
            }
     
            ArrayList needPermissions = new ArrayList();
            // Holds the read-storage permission despite the variable's name, and only that
            // permission is checked.
            var writePermission = Manifest.Permission.ReadExternalStorage;  

            if (activity.CheckSelfPermission(writePermission) != global::Android.Content.PM.Permission.Granted)
            {
                needPermissions.Add(writePermission);
            }

            if (needPermissions.Count > 0)
            {
                string[] arr = new string[needPermissions.Count];
                for (int n = 0; n < needPermissions.Count; n++)
                {
                    arr[n] = (string)needPermissions[n];
                }

                activity.RequestPermissions(arr,
                    REQUEST_EXTERNAL_STORAGE_PERMISSION);
                return true;
            }
            return false;
        }
    }
}
