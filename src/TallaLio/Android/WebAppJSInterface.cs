/*
 * Links the web page in the WebView with the native side in both directions. Methods marked Export
 * and JavascriptInterface are called from page JavaScript; they decode JSON or plain-string
 * arguments, act on the WebviewActivity or the permission and preference helpers, and most catch
 * exceptions, log them and return false or an empty string. The other public methods build
 * JavaScript call strings for page functions and pass them to ExecuteJS, which silently drops them
 * until the activity marks the WebView as loaded. Because WebView calls interface methods off the
 * UI thread, work that touches the window or starts a call is posted with RunOnUiThread.
 */
using System;
using Android.Content;
using Android.Webkit;
using Android.OS;
using Newtonsoft.Json;
using Java.Interop;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections;
using Android;
using TallaLio.Common;
using TallaLio.Android.Interfaces;
using Android.Graphics;

namespace TallaLio.Android
{
    /// <summary>
    /// Extends Java.Lang.Object so the instance can be handed to the Android WebView as a Java
    /// object.
    /// </summary>
    public class WebAppJSInterface : Java.Lang.Object
    {
        WebviewActivity webviewActivity;
        global::Android.Webkit.WebView webview;

        public WebAppJSInterface(WebviewActivity wa)
        {
            webviewActivity = wa;
            // The WebView is captured when this object is built, so the activity must already have
            // created it.
            webview = wa.webview;

            JsonConvert.SerializeObject((63, 10));
        }

        [Export]
        [JavascriptInterface]
        public bool ConfigureNative(string json)
        {
            Console.WriteLine("got json!");
            try
            {
                // Decodes the page's account JSON and starts the SIP client with it; true means
                // both steps finished without throwing.
                var account = JsonConvert.DeserializeObject<PelteRo.Common.SIP.SipAccount>(json);
                webviewActivity.InitSIPClient(account);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("e: " + e);
            }
            return false;
        }

        [Export]
        [JavascriptInterface]
        public bool SetBackbutton(string json)
        {
            Console.WriteLine("got json! : " + json);
            try
            {
                // Only the key "enabled" is read, and only the exact strings "true" or "false"
                // change the flag; any other key or value leaves it as it was while still
                // returning true. For example, {"enabled":"false"} disables the back button.
                var backbutton = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                foreach (var entry in backbutton)
                {
                    if (entry.Key.Equals("enabled"))
                    {
                        if (entry.Value.Equals("true"))
                        {
                            Console.WriteLine("enable backbutton");
                            WebviewActivity.backbuttonEnabled = true;
                        }
                        else if (entry.Value.Equals("false"))
                        {
                            Console.WriteLine("disable backbutton");
                            WebviewActivity.backbuttonEnabled = false;
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("e: " + e);
            }
            return false;
        }

        [Export]
        [JavascriptInterface]
        public bool ConfigureNativeConfig(string json)
        {
            Console.WriteLine("got json! : " + json);
            try
            {
                // No config in Android at this time
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("e: " + e);
            }
            return false;
        }

        [Export]
        [JavascriptInterface]
        public string GetNativeConfig(string key)
        {
            Console.WriteLine("got key: " + key);

            // Returns an empty string for every key; the key is only logged.
            return "";
        }

        [Export]
        [JavascriptInterface]
        public bool PopulateLogExceptions(string json)
        {
            Console.WriteLine("got json! : " + json);
            // Null or empty input returns false without touching the stored list.
            if (json == null || json.Equals(""))
                return false;
            
            try
            {
                var logexceptions = JsonConvert.DeserializeObject<ArrayList>(json);
                // The JSON text "null" deserialises to null, so the existing list is kept and true
                // is still returned.
                if (logexceptions != null)
                    WebviewActivity.GetInstance().logexceptions = logexceptions;
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("e: " + e);
            }
            return false;
        }

        /* 
         * App can set color of the native status bar, colors can be:
         * - active call color (in android when call starts navbar will change to some color, statusbar will  
         *     still have the color given by the app and on android 10 can also be transparent or semitransparent)
         * - inactive call color
         */
        [Export]
        [JavascriptInterface]
        public bool SetAndroidStatusBar(string color)
        {
            Console.WriteLine("got color! : " + color);
            if (color == null || color.Equals(""))
                return false;

            try
            {
                // Below Lollipop nothing is changed but true is still returned.
                if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                {
                    webviewActivity.RunOnUiThread(() =>
                    {
                        try
                        {
                            // The requested color is always stored, but applied only while the
                            // current bar color is not the active-call color, so an ongoing call
                            // keeps its call color.
                            webviewActivity.statusBarColor = color;
                            if (webviewActivity.currentStatusBarColor != webviewActivity.activeCallStatusBarColor)
                            {
                                webviewActivity.Window.SetStatusBarColor(global::Android.Graphics.Color.ParseColor(color));
                                webviewActivity.currentStatusBarColor = color;
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("e: " + e);
                        }
                    });
                }

                // Returns true as soon as the UI-thread work is posted, so an invalid color that
                // ParseColor rejects is only logged and never reported to the page.
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("e: " + e);
            }
            return false;
        }

        [Export]
        [JavascriptInterface]
        public string GetMissingRequiredPermissions(string promiseId)
        {
            Console.WriteLine("got GetMissingRequiredPermissions! : " + promiseId);
            try
            {
                // The promiseId argument is only logged; the result is the permission status JSON
                // from Permissions.
                return Permissions.GetPermissionsStatusJson();
            }
            catch (Exception e)
            {
                Console.WriteLine("ex in GetMissingRequiredPermissions: " + e);
            }
            return "";
        }

        [Export]
        [JavascriptInterface]
        public void DoNativeTask(string task)
        {
            Console.WriteLine("got DoNativeTask! : " + task);
            try
            {
                // Only "openAppSettings" and "setDidShowPermissions" are acted on; any other task
                // string is logged and ignored.
                if (task.Equals("openAppSettings"))
                {
                    if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O)
                    {
                        // Both branches open the app's own details page in system settings through
                        // a "package:" URI.
                        Intent intent = new Intent(global::Android.Provider.Settings.ActionApplicationDetailsSettings, global::Android.Net.Uri.Parse("package:" + global::Android.App.Application.Context.PackageName));
                        WebviewActivity.GetInstance().StartActivity(intent);
                    }
                    else
                    {
                        Intent intent = new Intent(global::Android.Provider.Settings.ActionApplicationDetailsSettings);
                        intent.SetData(global::Android.Net.Uri.Parse("package:" + global::Android.App.Application.Context.PackageName));
                        WebviewActivity.GetInstance().StartActivity(intent);
                    }

                }
                else if (task.Equals("setDidShowPermissions"))
                {
                    var editor = global::Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(WebviewActivity.GetInstance()).Edit();
                    editor.PutBoolean("didShowPermissions", true);
                    // Apply writes the preference asynchronously, and Commit, used on older
                    // versions, writes it synchronously.
                    if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Gingerbread)
                    {
                        editor.Apply();
                    }
                    else
                    {
                        editor.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ex in DoNativeTask: " + e);
            }
        }

        [Export]
        [JavascriptInterface]
        public string GetNativeValue(string key)
        {
            Console.WriteLine("got GetNativeValue! : " + key);
            try
            {
                // The two preference flags come back as "true" or "false", hasWebrtc as "YES" or
                // "NO", and any unknown key as an empty string.
                if (key.Equals("didShowPermissions"))
                    return (global::Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(WebviewActivity.GetInstance()).GetBoolean("didShowPermissions", false)) ? "true" : "false";
                else if (key.Equals("didAskForPermissions"))
                    return (global::Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(WebviewActivity.GetInstance()).GetBoolean("didAskForPermissions", false)) ? "true" : "false";
                else if (key.Equals("systemChooserKey"))
                    return TallaLio.Common.SystemChooser.ReadChosenSystemString();
                else if (key.Equals("hasWebrtc"))
                    return webviewActivity.HasWebRtcCapability() ? "YES" : "NO";
                else if (key.Equals("hasConferenceSupport"))
                {
                    //The only support we dont provide is renderannotations. So we can return YES here and not the webpage need to presume that we dont have it for android
                    return "YES";
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ex in GetNativeValue: " + e);
            }
            return "";
        }

        [Export]
        [JavascriptInterface]
        public void SetNativeValue(string json)
        {
            try
            {
                var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                // A missing "key" leaves key null, so the Equals call throws and the exception is
                // logged.
                data.TryGetValue("key", out var key);
                data.TryGetValue("value", out var value);
                // Only "sendCallStats" is persisted; any other key is dropped.
                if (key.Equals("sendCallStats"))
                {
                    Xamarin.Essentials.Preferences.Set(key, value);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ex in SetNativeValue: " + e);
            }
        }

        [Export]
        [JavascriptInterface]
        public void RequestPermission(string json)
        {
            Console.WriteLine("got RequestPermission! : " + json);
            try
            {
                var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                data.TryGetValue("promiseId", out var promiseId);
                data.TryGetValue("permission", out var permission);
                    
                // Without a promiseId no permission is requested; the id is stored on Permissions
                // before the request starts.
                if (!String.IsNullOrEmpty(promiseId))
                {
                    Permissions.jsPromiseId = promiseId;
                    Permissions.RequestPermission(permission);
                }

            }
            catch (Exception e)
            {
                Console.WriteLine("ex in RequestPermission: " + e);
            }
        }


        [Export]
        [JavascriptInterface]
        public void TriggerSystemChooser()
        {
            try
            {
                webviewActivity.TriggerSystemChooser();
            }
            catch (Exception e)
            {
                Console.WriteLine("ex in TriggerSystemChooser: " + e);
            }
        }

		[Export]
        [JavascriptInterface]
        public void GetWebVersion(string webVersion)
        {
            WebviewActivity.GetInstance().webversion = webVersion;
            // The literal "undefined" is what the native GetWebVersion script sends when the page
            // defines no webVersion global, and in that case permissions are checked from the
            // native side.
            if (webVersion.Equals("undefined"))
            {
                Permissions.CheckPermissions();
            }
        }

		[Export]
        [JavascriptInterface]
        public void SetPreferredSoftphoneType(string type)
        {
            try
            {
                webviewActivity.PreferredSoftphoneType = "webrtc";
                webviewActivity.InitSIPClient(null);
            }
            catch (Exception e)
            {
                Console.WriteLine("ex in SetPreferredSoftphoneType: " + e);
            }
        }

		[Export]
        [JavascriptInterface]
        public void Dial(string number)
        {
            // Has no try block, so it relies on sipClientHandler being set by the time the page
            // dials.
            webviewActivity.RunOnUiThread(() =>
            {
                webviewActivity.sipClientHandler.Dial(number);
            });
        }

        public void GetWebVersion()
        {
            // Runs in the page and calls back into the interface method GetWebVersion(string),
            // passing the page's webVersion or the string "undefined".
            var js = "clientapp.GetWebVersion(typeof webVersion !== 'undefined' ? webVersion : \"undefined\")";
            ExecuteJS(js);
        }

        public void SendPermissions()
        {
            var js = "naSetPermissions(" + Permissions.GetPermissionsStatusJson() + ")";
            ExecuteJS(js);
        }

        public void SendConfbridgeCommand(string confbridge, string command, string commandParams)
        {
            // SerializeObject turns each argument into a quoted JavaScript string literal, and
            // null becomes "". For example, a null command arrives as "".
            var js = "naSendConfbridgeCommand(" + JsonConvert.SerializeObject(confbridge ?? "") + "," + JsonConvert.SerializeObject(command ?? "") + "," + JsonConvert.SerializeObject(commandParams ?? "") + ")";
            ExecuteJS(js);
        }

        public void ExecuteJS(string script)
        {
            // Scripts sent before the WebView has loaded are dropped, not queued.
            if (!webviewActivity.webviewloaded)
                return;

            // EvaluateJavascript exists from KitKat; older versions run the script by loading a
            // javascript: URL. The null callback discards any result.
            if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat)
            {
                webview.EvaluateJavascript(script, null); // Returns a result if you pass and evaluate a valueCallback
            }
            else
            {
                webview.LoadUrl("javascript:" + script);
            }
        }

        public void SetPushStatus(bool ok)
        {
            var js = "naSetPushStatus(" + (ok ? "true" : "false") + ")";
            ExecuteJS(js);
        }

        public void SetRegistered(bool ok)
        {
            var js = "naSetRegistered(" + (ok ? "true" : "false") + ")";
            ExecuteJS(js);
        }

        public void CallStateChanged(bool connected)
        {
            var js = "naCallStateChanged(" + (connected ? "true" : "false") + ")";
            ExecuteJS(js);
        }

        public void OpenChatForCall()
        {
            var js = "naOpenChatForCall()";
            ExecuteJS(js);
        }

        public void UpdateApiKey()
        {
            var js = "naSetApiKey(\"" + webviewActivity.apikey + "\")";
            ExecuteJS(js);
        }

        public void UpdateUUID()
        {
            var js = "naSetUUID(\"" + SipClientHandler.GetUUID() + "\")";
            ExecuteJS(js);
        }

        public void SendAppInfo()
        {
            string appidentifier = WebviewActivity.GetInstance().appidentifier;
            string appversion = WebviewActivity.GetInstance().appversion;
            string osversion = WebviewActivity.GetInstance().osversion;
            string os = "android";
            bool hasWebrtc = false;
            // The page receives five quoted strings in this order: identifier, app version,
            // "android", the WebRTC flag and OS version. bool.ToString makes the flag "False", not
            // a JavaScript boolean.
            var js = "naSetAppInfo(\"" + appidentifier + "\",\"" + appversion + "\",\"" + os + "\",\"" + hasWebrtc.ToString() + "\",\"" + osversion + "\")";
            ExecuteJS(js);
        }

        /// <summary>
        /// The same push token is passed to two page functions, one for call pushes and one for
        /// notification pushes.
        /// </summary>
        public void UpdatePushTokens()
        {
            string token = webviewActivity.pushapi.token;
            var js = "naSetPushToken(\"" + token + "\")";
            ExecuteJS(js);
            var js2 = "naSetNotificationPushToken(\"" + token + "\")";
            ExecuteJS(js2);
        }
    }
}
