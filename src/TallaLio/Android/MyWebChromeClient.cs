/*
 * Customises the app's WebView. Requests to open a new window hand the link to an external viewer
 * instead, and file chooser requests are routed through the activity's upload callback. Page
 * requests for camera or microphone are matched to Android runtime permissions, and missing ones
 * are requested before the page is granted the resources the user allowed.
 */
using System;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Webkit;
using System.Collections.Generic;
using Android.OS;

namespace TallaLio.Android

{
    class MyWebChromeClient : WebChromeClient
    {
        /// <summary>
        /// Always returns false, so the WebView never creates a child window; the link is opened
        /// outside the app instead.
        /// </summary>
        public override bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Message resultMsg)
        {
            var result = view.GetHitTestResult();
            string url = result.Extra;
           
            if (result.Type == HitTestResult.SrcImageAnchorType)
            {
                view.RequestFocusNodeHref(resultMsg);
                // For an image inside a link, the hit-test extra holds the image source, so the
                // link address is read from the "url" entry that RequestFocusNodeHref places in
                // the message data.
                url = (string)resultMsg.Data.Get("url");
            }
            // A window that a script opens has no link to hand on.
            if (url == null)
            {
                return false;
            }
      
            var intent = new Intent(Intent.ActionView);
            intent.AddFlags(ActivityFlags.NewTask);
            intent.SetData(global::Android.Net.Uri.Parse(url));
            // Started from the application context, not an activity, which is why the NewTask flag
            // is required.
            global::Android.App.Application.Context.StartActivity(intent);
            
            view.Settings.MediaPlaybackRequiresUserGesture = false;
            
            return false;
        }

        public override bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, WebChromeClient.FileChooserParams fileChooserParams)
        {
            Console.WriteLine("onShowFileChooser");

            bool gotPermissions = Permissions.AskingForExternalStoragePermission();
            
            // A callback still waiting from an earlier chooser is answered with null first, so
            // that page request ends instead of waiting.
            if (WebviewActivity.GetInstance().uploadMessage != null)
            {
                WebviewActivity.GetInstance().uploadMessage.OnReceiveValue(null);
                WebviewActivity.GetInstance().uploadMessage = null;
            }

            WebviewActivity.GetInstance().uploadMessage = filePathCallback;

            Intent intent = fileChooserParams.CreateIntent();

            // When permissions are already granted, the chooser intent is kept in
            // FileChooserIntent on the activity instead of being started here. Returning true
            // tells the WebView that the app now owns filePathCallback.
            if(gotPermissions)
            {
                WebviewActivity.GetInstance().FileChooserIntent = intent;
                return true;
            }

            try
            {
                WebviewActivity.GetInstance().StartActivityForResult(intent, WebviewActivity.REQUEST_FILEUPLOAD);
            }
            catch (ActivityNotFoundException e)
            {
                // With no app able to handle the chooser, the saved callback is dropped and false
                // lets the WebView treat the request as not handled.
                WebviewActivity.GetInstance().uploadMessage = null;
                return false;
            }

            return true;
        }

        public override void OnPermissionRequest(PermissionRequest request)
        {
            try
            {
                WebviewActivity activity = WebviewActivity.GetInstance();

                String[] arrReq = request.GetResources();
                List<String> permissionArrGranted = new List<String>();

                List<String> permissionArr = new List<String>();

                // Only video and audio capture are handled; any other requested resource is
                // neither granted nor asked for. Each one is either granted now or mapped to the
                // Android permission it needs.
                foreach (var p in arrReq)
                {
                    
                    if (p == "android.webkit.resource.VIDEO_CAPTURE")
                    {
                        if (activity.CheckSelfPermission(global::Android.Manifest.Permission.Camera) == global::Android.Content.PM.Permission.Granted)
                        {
                            permissionArrGranted.Add(p);
                        }
                        else
                        {
                            permissionArr.Add(global::Android.Manifest.Permission.Camera);
                        }
                        
                    }
                    else if (p == "android.webkit.resource.AUDIO_CAPTURE")
                    {
                        if (activity.CheckSelfPermission(global::Android.Manifest.Permission.RecordAudio) == global::Android.Content.PM.Permission.Granted)
                        {
                            permissionArrGranted.Add(p);
                        }
                        else
                        {
                            permissionArr.Add(global::Android.Manifest.Permission.RecordAudio);
                        }
                    }
                    
                }

                if (permissionArr.Count > 0)
                {
                    // For example, a page asking for video and audio with Camera granted but
                    // RecordAudio missing asks only for RecordAudio. If the user allows it, both
                    // resources are granted; if not, only VIDEO_CAPTURE is.
                    Permissions.RequestPermission(permissionArr.ToArray(), delegate (int requestCode, String[] permissions, Permission[] grantResults)
                    {
                        for (int i = 0; i < permissions.Length; i++)
                        {
                            if (grantResults[i] == Permission.Granted)
                            {
                                // Anything other than Camera maps back to AUDIO_CAPTURE, which
                                // holds because Camera and RecordAudio are the only permissions
                                // requested.
                                permissionArrGranted.Add(permissions[i] == global::Android.Manifest.Permission.Camera ? "android.webkit.resource.VIDEO_CAPTURE" : "android.webkit.resource.AUDIO_CAPTURE");
                            }
                        }

                        if (permissionArrGranted.Count > 0)
                        {
                            request.Grant(permissionArrGranted.ToArray());
                        }
                        else
                        {
                            request.Deny();
                        }
                    });
                }
                else if (permissionArrGranted.Count > 0)
                {
                    request.Grant(permissionArrGranted.ToArray());
                }
                else
                {
                    request.Deny();
                }
                
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public override void OnPermissionRequestCanceled(PermissionRequest request)
        {
            base.OnPermissionRequestCanceled(request);
        }
    }
}
