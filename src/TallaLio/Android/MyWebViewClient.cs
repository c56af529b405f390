/*
 * Two WebViewClient subclasses that report page loads back to WebviewActivity. MyWebViewClient
 * answers the first HTTP auth challenge with the stored user and password. After each finished
 * page it tells the activity and pushes app data into the page through the activity's JS
 * interface. It also hands URLs containing "///" to an external activity. JsSIPWebViewClient only
 * reports its own page loads to the activity.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.Net.Http;
using Android.Webkit;
using System;

namespace TallaLio.Android
{
    class MyWebViewClient : WebViewClient
    {
        private string user;
        private string password;

        /// <summary>
        /// This flag belongs to the instance and is never reset, so the credentials go out once per
        /// client across all hosts and realms.
        /// </summary>
        private bool triedlogin = false;

        private WebviewActivity activity;

        public MyWebViewClient(WebviewActivity activity, string user, string password)
        {
            this.activity = activity;

            this.user = user;
            this.password = password;
        }

        /// <summary>
        /// Credentials are sent only once; later auth requests are cancelled, which keeps a wrong
        /// password from being retried in a loop.
        /// </summary>
        public override void OnReceivedHttpAuthRequest(WebView view, HttpAuthHandler handler, string host, string realm)
        {
            // Use your credentials only on first attempt  
            if (!triedlogin)
            {
                // HttpAuthHandler has the following methods:  
                // cancel(), proceed(), useHttpAuthUsernamePassword()  
                handler.Proceed(this.user, this.password);
                triedlogin = true;
            }
            else
            {
                handler.Cancel();
            }
        }

        /// <summary>
        /// This runs after every finished load, including reloads, so the activity callback and
        /// every JS push are repeated each time. The activity is told first. If jsinterface is
        /// still null, the pushes are skipped for that load.
        /// </summary>
        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);


            System.Console.WriteLine("finished loading url:" + url);
            activity.OnWebviewLoaded();

            activity.jsinterface?.GetWebVersion();
            activity.jsinterface?.UpdateApiKey();

            activity.jsinterface?.UpdatePushTokens();

            activity.jsinterface?.UpdateUUID();

            activity.jsinterface?.SendAppInfo();
        }
        public override void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error)
        {
            base.OnReceivedSslError(view, handler, error);
        }

        /// <summary>
        /// GetPackageInfo throws when the package is not installed, and any exception here is read
        /// as not installed.
        /// </summary>
        private Boolean AppIsInstalled(string packagename)
        {
            Boolean found = false;
            try
            {
                Application.Context.PackageManager.GetPackageInfo(packagename, PackageInfoFlags.Activities);
                found = true;
            }
            catch (Exception)
            {
                found = false;
            }
            return found;
        }

        /// <summary>
        /// Returning true stops the web view from loading the URL itself. NewTask is needed because
        /// the intent is started from the application context rather than from an activity. When no
        /// app can handle the URL it still returns true; other failures fall through to false, and
        /// the web view then loads it.
        /// </summary>
        [Obsolete]
        public override bool ShouldOverrideUrlLoading(WebView view, string url)
        {
            System.Console.WriteLine("ShouldOverrideUrlLoading: " + url);
            try
            {
                if (url.Contains("///"))
                {
                    Intent intent = new Intent(Intent.ActionView);
                    intent.AddFlags(ActivityFlags.NewTask);
                    intent.SetData(global::Android.Net.Uri.Parse(url));
                    Application.Context.StartActivity(intent);

                    return true;
                }
            }
            catch (ActivityNotFoundException e)
            {
                System.Console.WriteLine(e);
                return true;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
            }
            return false;
        }
    }

    class JsSIPWebViewClient : WebViewClient
    {
        private WebviewActivity activity;

        public JsSIPWebViewClient(WebviewActivity activity)
        {
            this.activity = activity;

        }

        public override void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error)
        {
            base.OnReceivedSslError(view, handler, error);
        }


        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);

            System.Console.WriteLine("finished loading url:" + url);
            // Only signals the activity; nothing is pushed into this page.
            activity.OnJsSIPWebviewLoaded();
        }
    }

}
