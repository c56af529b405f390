using Android.OS;
using Android.Webkit;
using Android.App;
using Android.Runtime;
using Android.Widget;
using System;
using System.Threading;
using System.Timers;
using Android.Content;
using Android.Hardware;
using Android.Media;
using Android.Net;
using Android.Views;
using System.Collections;
using Android.Content.Res;
using Android.Preferences;
using Sentry;
using System.IO;
using PelteRo.Common.SIP;
using AndroidX.CardView.Widget;
using TallaLio.Common;

namespace TallaLio.Android
{
    public class WebviewActivity : Activity, ISensorEventListener, IDownloadListener
    {
        public String AppLabel = "";
        public String webversion = "";

        protected String systemSelectorHeader = "Välj system";
        protected String systemSelectorDescription = "";
        protected String systemSelectorHint = "";

        private IWindowManager windowManager = Extensions.JavaCast<IWindowManager>(Application.Context.GetSystemService("window"));
        private NotificationManager notificationManager = (NotificationManager)Application.Context.GetSystemService(NotificationService);
        protected static WebviewActivity instance;
        public DeviceHandler deviceHandler;
        public CallHandler callHandler;
        public SipClientHandler sipClientHandler;
        public ViewGroup BaseView;
        internal ViewGroup MainView;
        public CallScreen callScreen;
        public TopBar topBar;
        public WebView webview;
        public WebAppJSInterface jsinterface;
        public bool webviewloaded = false;
        public System.Timers.Timer webviewloadtimer;
        public WebView jsSIPwebview;
        public JsSIPWebViewJSInterface jsSIPjsinterface;
        public WebRtcClient webRtcClient;
        public WebRtcSurfaceView videoViewWebRtc;
        public string PreferredSoftphoneType = null;

        public CysaVio.Wx3PushHandler pushapi;
        public string apikey = null;
        public string chosensystem = null;
        public bool useConfigChooser = false;
        public bool usedConfigChooser = false;
        public string appidentifier = null;
        public string appversion = null; // For logging/testing
        public string osversion = null; // For logging/testing

        public String activeCallStatusBarColor = "#2ac945";
        public global::Android.Graphics.Color navBarDefaultColor = new global::Android.Graphics.Color(240, 240, 240);
        public global::Android.Graphics.Color navBarInCallColor = global::Android.Graphics.Color.Black;

        static int webviewloadtimeout = 15000;
        static Provisioning provis = null;
        public string clipBoardInviteHash;

        public delegate void JsWebviewLoadedEventHandler();

        // Public Events 
        /// <summary>
        /// Event triggered when the javascript webview has completed loading.
        /// </summary>
        public event JsWebviewLoadedEventHandler JsWebviewLoaded;

        /// <summary>
        /// Event triggered when the phone orientation changes.
        /// </summary>
        public event EventHandler<global::Android.Content.Res.Orientation> OrientationChange;

        // file upload
        public global::Android.Content.Res.Orientation PhoneOrientation;
        public IValueCallback uploadMessage;
        public const int REQUEST_FILEUPLOAD = 1;
        public Intent FileChooserIntent;

        // Status bar
        public string statusBarColor;
        public string currentStatusBarColor;

        // "global" logging due to crash issues
        public ArrayList logexceptions = new ArrayList();

        public static string personal = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        public static string home = personal + "/baresip";

        private AlertDialog systemSelectorDialog = null;
        public static bool pushWakeup = false;
        private static bool activityInForeground = false;
        public static bool backbuttonEnabled = true;
        private bool waitingforprovis = false;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            instance = this;

            deviceHandler = new DeviceHandler(this);
            callHandler = new CallHandler(this, deviceHandler, sipClientHandler);
            callScreen = new CallScreen(this, callHandler, deviceHandler);

            RequestWindowFeature(WindowFeatures.NoTitle); // Hides the Android titlebar

            appversion = PackageManager.GetPackageInfo(PackageName, 0).VersionCode.ToString();
            osversion = global::Android.OS.Build.VERSION.Release;

            pushapi = new CysaVio.Wx3PushHandler();

            Window.AddFlags(WindowManagerFlags.DismissKeyguard); // Dismisses the keyguard

            if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.OMr1) {
                SetShowWhenLocked(true);
                SetTurnScreenOn(true);
            } else {
                // Allows app to launch when locked
                Window.AddFlags(WindowManagerFlags.ShowWhenLocked);
            }
            if(global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop) {
                // Allows to change status bar color
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
            }

            pushWakeup = deviceHandler.CheckIfPushWakeUp(Intent);

            Logging.Init();

            if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                NotificationChannel channel = new NotificationChannel("status", "status", NotificationImportance.Default);
                channel.SetSound(null, null);
                NotificationManager notificationManager = (NotificationManager)GetSystemService(NotificationService);
                notificationManager.CreateNotificationChannel(channel);
                channel = new NotificationChannel("msg", "msg", NotificationImportance.Default);
                notificationManager.CreateNotificationChannel(channel);
            }

            jsSIPjsinterface = new JsSIPWebViewJSInterface(this);

            // Used to pick up the install referrer if system chooser was clicked
            int numberOfTimesLaunched = Xamarin.Essentials.Preferences.Get("NumberOfTimesLaunched", 0);
            RunOnUiThread(() => {
                readClipboard(numberOfTimesLaunched);
            });

            // Sometimes the app may not be in foreground when coming from install referral
            if (Intent != null) {
                String inviteHash = GetInviteHash(Intent);
                if (inviteHash != null && inviteHash != "") {
                    clipBoardInviteHash = inviteHash;
                }
            }

            ThreadPool.QueueUserWorkItem(o => {
                UpdateChosenSystem(Intent);
                InitWebView();
            });
            Xamarin.Essentials.Preferences.Set("NumberOfTimesLaunched", numberOfTimesLaunched + 1);

            // File uploads
            PhoneOrientation = Resources.Configuration.Orientation;
        }

        protected string readClipboard(int numberOfTimesLaunched)
        {
            string clipboardtext = null;
            try
            {
                SystemChooser.ReadChosenSystemString();
                if (numberOfTimesLaunched == 0) // Not needed after first time
                {
                    ClipboardManager clipboard = (ClipboardManager)GetSystemService(ClipboardService);
                    if (clipboard.PrimaryClip == null) return null;
                    clipboardtext = clipboard.PrimaryClip.GetItemAt(0).Text;
                    if (clipboardtext != null && clipboardtext.Length < 2000)
                    {
                        System.Console.WriteLine("!----------! Read clipboard = " + clipboardtext);
                        String[] clipParts = clipboardtext.Split("&");
                        foreach (String part in clipParts)
                        {
                            if (part.StartsWith("install_referrer="))
                            {
                                SystemChooser.SaveChosenSystemString(part.Replace("install_referrer=", "").Trim());
                                break;
                            }
                        }
                        foreach (String part in clipParts)
                        {
                            if (part.StartsWith("invite_h="))
                            {
                                String invite_hash = part.Replace("invite_h=", "").Trim();
                                clipBoardInviteHash = invite_hash;
                                break;
                            }
                        }
                    }
                }                
            } catch (Exception e)
            {
                System.Console.WriteLine("Failed to read readClipboard " + e.Message);
            }
            return clipboardtext;
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] global::Android.Content.PM.Permission[] grantResults)
        {
            WebviewActivity app = GetInstance();
            var prefEditor = PreferenceManager.GetDefaultSharedPreferences(GetInstance()).Edit();
            // An empty result (a dismissed prompt) counts as not granted.
            string granted = grantResults.Length > 0 && grantResults[0] == global::Android.Content.PM.Permission.Granted ? "true" : "false";

            switch (requestCode) {
                case Permissions.REQUEST_EXTERNAL_STORAGE_PERMISSION: // File upload
                        try {
                            StartActivityForResult(FileChooserIntent, REQUEST_FILEUPLOAD);
                        } catch (global::Android.Content.ActivityNotFoundException) {
                            app.uploadMessage = null;
                        }
                    break;
                case Permissions.JS_REQUEST_CAMERA_PERMISSION: // Video
                    prefEditor.PutBoolean("askedForVideoPermission", true);
                    jsinterface?.ExecuteJS("handlePromise(\"" + Permissions.jsPromiseId + "\",{\"permission\":\"video\",\"granted\":\"" + granted + "\"},\"\")");
                    break;
                case Permissions.JS_REQUEST_MIC_PERMISSION: // Audio
                    prefEditor.PutBoolean("askedForAudioPermission", true);
                    jsinterface?.ExecuteJS("handlePromise(\"" + Permissions.jsPromiseId + "\",{\"permission\":\"audio\",\"granted\":\"" + granted + "\"},\"\")");
                    break;
                case Permissions.REQUEST_MIC_CAMERA_PERMISSIONS: // Microphone and camera
                    prefEditor.PutBoolean("askedForVideoPermission", true);
                    prefEditor.PutBoolean("askedForAudioPermission", true);
                    break;
                case Permissions.JS_REQUEST_NOTIFICATION_PERMISSION: // Notifications
                    jsinterface?.ExecuteJS("handlePromise(\"" + Permissions.jsPromiseId + "\",{\"permission\":\"notifications\",\"granted\":\"" + granted + "\"},\"\")");
                    prefEditor.PutBoolean("askedForNotificationPermission", true);
                    break;
                default:
                    base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
                    break;
            }
            Permissions.ConsumeWaitingResult(requestCode, permissions, grantResults);

            if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Gingerbread)
                prefEditor.Apply();
            else
                prefEditor.Commit();
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            if (requestCode == REQUEST_FILEUPLOAD)
            {
                if (uploadMessage == null)
                    return;
                System.Console.WriteLine("OnActivityResult");
                uploadMessage.OnReceiveValue(WebChromeClient.FileChooserParams.ParseResult((int)resultCode, data));
                uploadMessage = null;
            }
            else base.OnActivityResult(requestCode, resultCode, data);
        }

        // Changes display orientation
        public override void OnConfigurationChanged(global::Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            System.Console.WriteLine(newConfig.Orientation);
            if (newConfig.Orientation != PhoneOrientation)
            {
                PhoneOrientation = newConfig.Orientation;
                OrientationChange?.Invoke(this, newConfig.Orientation);
            }
        }

        /// <summary>
        /// Get current WebviewActivity instance
        /// </summary>
        /// <returns></returns>
        public static WebviewActivity GetInstance()
        {
            return instance;
        }

        public static int DpToPx(int dp)
        {
            return (int)((dp * instance.Resources.DisplayMetrics.Density) + 0.5f);
        }

        public bool OrientationIsLandscape() {
            return PhoneOrientation == global::Android.Content.Res.Orientation.Landscape;
        }
      
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent); //getIntent() should always return the most recent
            try
            {
                pushWakeup = deviceHandler.CheckIfPushWakeUp(intent);
                if (intent.Action != null && callHandler != null && intent.Action.StartsWith("SOFTPHONE", StringComparison.InvariantCultureIgnoreCase))
                {
                    callHandler.HandleIntent(intent);
                }
                else if (intent.Action != null && "android.intent.action.VIEW".Equals(intent.Action))
                { // someone clicked a link opened the app!

                    String invite_hash = GetInviteHash(intent);

                    bool systemChanged = UpdateChosenSystem(intent);
                    if (systemChanged)
                    { //changed system
                        if (systemSelectorDialog != null) systemSelectorDialog.Dismiss();

                        // Previous provis going on, continues with new systemchooser string.
                        if (provis != null)
                        {
                            provis.invite_hash = invite_hash;
                            if (provis.Running)
                            {
                                // Continue with the systemchooser string..
                                ThreadPool.QueueUserWorkItem(o =>
                                {
                                    if (!waitingforprovis)
                                    {
                                        try
                                        {
                                            while (provis.Running)
                                            {
                                                waitingforprovis = true;
                                                System.Threading.Thread.Sleep(500);
                                            }
                                            GetProvisMain();
                                        }
                                        catch (Exception e)
                                        {
                                            System.Console.WriteLine(e);
                                        }
                                        finally
                                        {
                                            waitingforprovis = false;
                                        }
                                    }
                                });
                            }
                            else
                            { // done, go for the new systemchooser
                                GetProvisMain();
                            }
                        }
                    }
                    else if (invite_hash != null && invite_hash != "")
                    { // No change in system, but new invite hash, restart the same webview if provisioned
                        if (provis != null && provis.Url != "")
                        {
                            RestartWebviewLoadTimer();
                            RunOnUiThread(() =>
                            {
                                DoWebView(provis.Url + "&ih=" + System.Uri.EscapeDataString(invite_hash), provis.User, provis.Password);
                            });
                        }
                        else
                        {
                            // Just update the invite hash to be used by the provisioning process..
                            if (provis != null)
                            {
                                clipBoardInviteHash = invite_hash;
                                provis.invite_hash = invite_hash;
                            }
                            else
                            {
                                clipBoardInviteHash = invite_hash;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Exception(e);
            }
        }

        private String GetInviteHash(Intent intent)
        {
            try
            {
                string inviteh = intent.GetStringExtra("invite_h");
                if (inviteh == null)
                {
                    global::Android.Net.Uri data = intent.Data;
                    if (data != null)
                        inviteh = data.GetQueryParameter("invite_h");
                }
                if (inviteh != null)
                    inviteh = inviteh.Trim();
                return inviteh;
            }
            catch (Exception e)
            {
                Logging.Exception(e);
            }
            return null;
        }

        private bool UpdateChosenSystem(Intent intent)
        {
            // use intent data
            string newsystem = intent.GetStringExtra("system");
            if (newsystem == null)
            {
                global::Android.Net.Uri data = intent.Data;
                if (data != null)
                    newsystem = data.GetQueryParameter("system");
            }
            if (newsystem != null)
                newsystem = newsystem.Trim();
            if (!String.IsNullOrEmpty(newsystem) && newsystem != SystemChooser.ReadChosenSystemString())
            {
                SystemChooser.SaveChosenSystemString(newsystem);
                return true;
            }
            return false;
        }

        public void TriggerSystemChooser()
        {
            DoConfigChooser(true);
        }

        public void NewProvisioning()
        {
            provis = new Provisioning();
            if (clipBoardInviteHash != null && clipBoardInviteHash != "")
            {
                provis.invite_hash = clipBoardInviteHash;
            }
            provis.ProvisioningDone += this.ProvisioningHandler;
            GetProvisMain();
        }

        /// <summary>
        /// This method is also used for populating initial log data
        /// </summary>
        /// <returns></returns>
        public string GetApplicationName()
        {
            return ApplicationInfo.LoadLabel(PackageManager);
        }

        /// <summary>
        /// This method is also used for populating initial log data
        /// </summary>
        /// <returns></returns>
        public int GetApplicationVersionCode()
        {
            return PackageManager.GetPackageInfo(PackageName, 0).VersionCode;
        }

        /// <summary>
        /// This method is also used for populating initial log data
        /// </summary>
        /// <returns></returns>
        public string GetAndroidVersion()
        {
            return global::Android.OS.Build.VERSION.Release;
        }

        private void GetProvisMain()
        {
            bool devel = false;
            if (this.useConfigChooser)
            {
                if (DoConfigChooser())
                {
                    RestartWebviewLoadTimer();
                    provis.GetProvis(appidentifier, apikey, devel, chosensystem);
                }
            }
            else
            {
                RestartWebviewLoadTimer();
                provis.GetProvis(appidentifier, apikey, devel);
            }
        }

        private bool DoConfigChooser(bool forced = false)
        {
            chosensystem = SystemChooser.ReadChosenSystemString();
            if (chosensystem == null || forced)
            { // no chosen system, ask the user
                RunOnUiThread(() =>
                {
                    EditText et = new EditText(this);
                    et.Hint = systemSelectorHint;
                    et.SetSingleLine(true);
                    if (chosensystem != null)
                    {
                        et.Text = chosensystem;
                    }
                    FrameLayout container = new FrameLayout(this);
                    container.AddView(et);

                    float density = Resources.DisplayMetrics.Density;
                    int margin = (int)(20.0f * density);
                    container.SetPadding(margin, margin, margin, 0);

                    if (systemSelectorDialog != null) systemSelectorDialog.Dismiss();
                    AlertDialog.Builder systemSelectorBuilder = new AlertDialog.Builder(this);
                    systemSelectorBuilder.SetTitle(systemSelectorHeader);
                    systemSelectorBuilder.SetMessage(systemSelectorDescription);
                    systemSelectorBuilder.SetView(container);
                    systemSelectorBuilder.SetCancelable(forced);
                    if (forced)
                    {
                        systemSelectorBuilder.SetNegativeButton(Resources.GetString(Resource.String.cancel), delegate
                        {
                            return;
                        });
                    }
                    systemSelectorBuilder.SetPositiveButton(Resources.GetString(Resource.String.ok), delegate
                    {
                        Console.WriteLine("'" + et.Text + "'");
                        String newsysstring = et.Text.Trim();

                        if (newsysstring != chosensystem && !newsysstring.Equals(""))
                        {
                            SystemChooser.SaveChosenSystemString(newsysstring);
                            if (provis != null && provis.Provisioned && !provis.Running)
                            {
                                provis.Reset();
                            }
                            GetProvisMain();
                        }
                        else if (newsysstring.Equals(""))
                        {
                            DoConfigChooser(forced);
                        }
                        // Nothing changed, provisioning still runs.. if was provisioned probably already got webview..
                    });
                    usedConfigChooser = true;
                    systemSelectorDialog = systemSelectorBuilder.Show();
                });

                return false;
            }
            else
            {
                return true;
            }
        }

        public static String GetProvisUrl()
        {
            return provis.Url;
        }

        public void ProvisioningHandler(String message)
        {
            if (provis.Provisioned)
            {
                System.Console.WriteLine("got url from provis: " + provis.Url);
                if (provis.Url.Trim().Equals(""))
                {
                    System.Console.WriteLine("empty url from provis,, somethings wrong..");
                    StopWebviewLoadTimer();
                    if (useConfigChooser)
                    { // Show error and continue..
                        if (!usedConfigChooser)
                        { // Retry without para (if user had system in para)
                            SystemChooser.ClearChosenSystemString();
                            GetProvisMain(); // Retry provis without para.
                        }
                        else RunOnUiThread(() =>
                        {
                            AlertDialog.Builder builder = new AlertDialog.Builder(this);
                            builder.SetMessage(Resources.GetString(Resource.String.systemnameerror));
                            builder.SetCancelable(false)
                            .SetPositiveButton(Resources.GetString(2131623936), delegate
                            {
                                if (SystemChooser.lastsystemsuccess != null)
                                {
                                    SystemChooser.SaveChosenSystemString(SystemChooser.lastsystemsuccess);
                                }
                                else
                                {
                                    SystemChooser.ClearChosenSystemString();
                                }
                                GetProvisMain(); // Retry provis without para.
                            });
                            builder.Show();
                        });
                    }
                }
                else
                {
                    SystemChooser.lastsystemsuccess = chosensystem;
                    RunOnUiThread(() =>
                    {
                        String url = provis.Url;
                        if (provis.invite_hash != null && provis.invite_hash != "")
                        {
                            url = provis.Url + "&ih=" + System.Uri.EscapeDataString(provis.invite_hash);
                        }
                        DoWebView(url, provis.User, provis.Password);
                    });
                }
            }
        }

        public void OnWebviewLoaded()
        {
            webviewloaded = true;
            UpdateContentView();
        }

        public void OnJsSIPWebviewLoaded()
        {
            jsSIPjsinterface.webViewLoaded = true;
            JsWebviewLoaded();
        }

        public void StopWebviewLoadTimer() {
            if (webviewloadtimer != null)
                webviewloadtimer.Stop();
        }

        public void RestartWebviewLoadTimer()
        {
            StopWebviewLoadTimer();
            webviewloadtimer = new System.Timers.Timer();
            webviewloadtimer.Elapsed += new ElapsedEventHandler(OnWebviewLoadTimerFire);
            webviewloadtimer.Interval = webviewloadtimeout;
            webviewloadtimer.AutoReset = false;
            webviewloadtimer.Enabled = true;
        }

        private static void OnWebviewLoadTimerFire(Object source, ElapsedEventArgs e)
        {
            WebviewActivity app = WebviewActivity.GetInstance();
            if (!app.webviewloaded)
            {
                AlertDialog.Builder alert = new AlertDialog.Builder(app);
                alert.SetTitle(app.Resources.GetString(Resource.String.att_software_heading));
                alert.SetMessage(app.Resources.GetString(Resource.String.yourisp_cantbe_reached));
                alert.SetCancelable(false);
                alert.SetPositiveButton(app.Resources.GetString(Resource.String.probe_again), (senderAlert, args) =>
                {
                    app.GetProvisMain();
                });
                app.RunOnUiThread(() =>
                {
                    loadTimeoutAlert = alert.Show();
                });
            }
        }
        static AlertDialog loadTimeoutAlert = null;

        public void InitWebView()
        {
            RunOnUiThread(() =>
            {
                BaseView = (ViewGroup)LayoutInflater.Inflate(Resource.Layout.activity_main, null);

                MainView = BaseView.FindViewById<LinearLayout>(Resource.Id.webviewwrapper);
                this.topBar = new TopBar(this, BaseView.FindViewById<LinearLayout>(Resource.Id.CallBar));
                this.topBar.Click += (sender, e) =>
                {
                    SipClientHandler.CallHasVideo(hasVideo =>
                    {
                        if (hasVideo && callHandler.GetCurrentCallState() != SoftphoneCallState.Ringing)
                        {
                            SipClientHandler.videoViewShouldBeOpen = true;
                            UpdateContentView();
                            this.videoViewWebRtc.videoViewControls.TouchStart();
                        }
                        else callScreen.Show();
                    });
                };

                LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);
                webview = new WebView(this);
                webview.Settings.MediaPlaybackRequiresUserGesture = false;
                webview.LayoutParameters = lp;
                LinearLayout webviewwrapper = BaseView.FindViewById<LinearLayout>(Resource.Id.inside_webviewwrapper);

                webviewwrapper.AddView(webview);
                System.Console.WriteLine("INIT WEBVIEW");

                webview.Download += downloadFile;
               
#if DEBUG
                WebView.SetWebContentsDebuggingEnabled(true);
#endif
                // Enable Multiple Windows (eg. [target="_blank"])
                webview.Settings.SetSupportMultipleWindows(true);
                webview.SetWebChromeClient(new MyWebChromeClient()); // File uploads etc..

                jsinterface = new WebAppJSInterface(this);

                callScreen.init();
                SetContentView(BaseView);

                // Do provisioning task!
                ThreadPool.QueueUserWorkItem(o => {
                    NewProvisioning();
                });

            });
        }

        public void InitJsSIPWebView()
        {
            Console.WriteLine("Init JsSIP webview!");
            RunOnUiThread(() =>
            {
                jsSIPwebview = new WebView(this);
                jsSIPwebview.SetWebViewClient(new JsSIPWebViewClient(this));
                jsSIPwebview.Settings.DomStorageEnabled = true;
                jsSIPwebview.Settings.JavaScriptEnabled = true;
                CookieManager.Instance.SetAcceptThirdPartyCookies(jsSIPwebview, true);
                jsSIPwebview.ClearCache(true);
                jsSIPwebview.LoadUrl("file:///android_asset/Web/JsSIP/jssip.html");
                jsSIPwebview.AddJavascriptInterface(jsSIPjsinterface, "clientapp");
                videoViewWebRtc = new WebRtcSurfaceView(global::Android.App.Application.Context, callHandler, deviceHandler);
                webRtcClient = new WebRtcClient(this, videoViewWebRtc);
            });
        }

        public void DoWebView(string url, string user, string password)
        {
            webview.SetWebViewClient(new MyWebViewClient(this, user, password));
            webview.Settings.DomStorageEnabled = true;
            webview.Settings.JavaScriptEnabled = true;
            webview.Settings.SetSupportZoom(false);
            CookieManager.Instance.SetAcceptThirdPartyCookies(webview, true);
            webview.ClearCache(true);
            webview.LoadUrl(url);
            System.Console.WriteLine("url: " + url);
            webview.AddJavascriptInterface(jsinterface, "clientapp");
        }

        public void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
        {
            System.Console.WriteLine("DOWNLOAD STARTED");
        }
        private void downloadFile(object sender, DownloadEventArgs e)
        {
            System.Console.WriteLine("DOWNLOADING FILE");
            String downloadUrl = e.Url;
            String url = downloadUrl.Trim();
            System.Console.WriteLine("URL IS: " + downloadUrl);
            DownloadManager.Request request = new DownloadManager.Request(global::Android.Net.Uri.Parse(url));
            request.AllowScanningByMediaScanner();
            request.SetNotificationVisibility(DownloadVisibility.VisibleNotifyCompleted); 
            var downloadManager = (DownloadManager) global::Android.App.Application.Context.GetSystemService(Context.DownloadService);
            downloadManager.Enqueue(request);
            Toast.MakeText(this, "Downloading File", ToastLength.Long).Show();
        }

        private void UpdateJSPushStatus(bool active)
        {
            RunOnUiThread(() =>
            {
                jsinterface?.SetPushStatus(active);
            });
        }

        public void UpdatePushToken(string token)
        {
            pushapi.token = token;
            bool active = pushapi.ActivatePush();
            UpdateJSPushStatus(active);
        }

        public void InitPushapi(SipAccount account)
        {
            pushapi.platform = SipClientHandler.GetPlatform();
            pushapi.uuid = SipClientHandler.GetUUID();
            pushapi.sip_user = account.sip_user;
            pushapi.sip_domain = account.sip_domain;
            pushapi.sip_password = account.sip_password;
            pushapi.push_url = account.push_url;
            pushapi.variant = global::Android.App.Application.Context.PackageName;
            bool active = pushapi.ActivatePush();
            UpdateJSPushStatus(active);
        }

        public void InitSIPClient(SipAccount account)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                callHandler.Init(account);
            });
        }

        public bool HasWebRtcCapability()
        {
            if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                return true;
            return false;
        }

        public void UpdateContentView()
        {
            View view = null;
            bool fullscreen = false;

            SipClientHandler.CallHasVideo(callHasVideo =>
            {
                if ((callScreen.Call != null && (callScreen.Call.GetState() == SoftphoneCallState.Connected || callScreen.Call.GetState() == SoftphoneCallState.Paused)) && callHasVideo && SipClientHandler.videoViewShouldBeOpen)
                {
                    view = sipClientHandler.GetVideoView();
                    fullscreen = true;
                    SetNavigationBarColor(navBarInCallColor);
                }
                else if (webviewloaded)
                {
                    view = BaseView;
                    if (!callScreen.isVisible())
                    {
                        SetNavigationBarColor(navBarDefaultColor);
                    }
                }

                System.Console.WriteLine("updateContentView: setting view: " + view);

                RunOnUiThread(() =>
                {
                    if (view != null)
                    {
                        SetContentView(view);
                    }
                    if (fullscreen)
                    {
                        Window.AddFlags(WindowManagerFlags.Fullscreen);
                    }
                    else
                    {
                        Window.ClearFlags(WindowManagerFlags.Fullscreen);
                    }
                });

            });
        }

        public override void OnBackPressed()
        {
            if (!backbuttonEnabled)
            {
                System.Console.WriteLine("backbutton disabled! returning");
                return;
            }
            
            if(webview == null)
            {
                base.OnBackPressed();
                return;
            }
            
            if (webview.CanGoBack())
                webview.GoBack();
            else
                base.OnBackPressed();
        }


        protected override void OnResume()
        {
            base.OnResume();

            System.Console.WriteLine("OnResume");
            SipClientHandler.CallActive(callActive =>
            {
                if (!callActive)
                {
                    notificationManager.CancelAll();
                }

                activityInForeground = true;
                DeviceHandler.wakelocks.PartialWakeLockRelease();
                SipClientHandler.Register();

                if (callActive)
                {
                    deviceHandler.ResumeCapture();
                }

                UpdateContentView();

                jsinterface?.SendPermissions();
            });
        }

        internal void DoBackgroundingTasks()
        {
            if (activityInForeground) return; // Already in foreground, no backgrounding steps to take..

            SipClientHandler.CallActive(callActive =>
            {
                if (callActive)
                {
                    DeviceHandler.wakelocks.FullWakeLockAcquire();
                }
                else if (!pushWakeup)
                {
                    SipClientHandler.Registered(registered =>
                    {
                        if (registered)
                        {
                            DeviceHandler.wakelocks.PartialWakeLockAcquire();
                            SipClientHandler.Unregister();
                        }
                        else
                        {
                            DeviceHandler.wakelocks.FullWakeLockRelease();
                            DeviceHandler.wakelocks.PartialWakeLockRelease();
                        }
                    });
                }
                else
                {
                    DeviceHandler.wakelocks.FullWakeLockRelease();
                    DeviceHandler.wakelocks.PartialWakeLockRelease();
                }
            });
        }

        private void BringAppToForeground()
        {
            Intent intent = ApplicationContext.PackageManager.GetLaunchIntentForPackage(global::Android.App.Application.Context.PackageName);
            intent.AddFlags(ActivityFlags.NewTask | ActivityFlags.SingleTop);
            global::Android.App.Application.Context.StartActivity(intent);       
        }

        protected override void OnPause()
        {
            base.OnPause();

            System.Console.WriteLine("OnPause");
            activityInForeground = false;
            DoBackgroundingTasks();
        }

        protected override void OnStop()
        {
            base.OnStop();
            System.Console.WriteLine("OnStop");
            activityInForeground = false;
            deviceHandler.StopCapture();
        }

        public void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] global::Android.Hardware.SensorStatus accuracy)
        {
            System.Console.WriteLine("OnAccuracyChanged");
        }

        public void OnSensorChanged(SensorEvent e)
        {
            deviceHandler.OnSensorChanged(e);
        }

        public void HandleIncomingCall()
        {
            if (!activityInForeground)
            {
                if (!pushWakeup)
                {
                    BringAppToForeground();
                }
            }
            pushWakeup = false;
        }

        // Used when answering behind lockscreen
        public void StartVideoView()
        {
            sipClientHandler.StartVideoView();
        }

        public void SetStatusBarColor(String color)
        {
            if (string.IsNullOrEmpty(color))
            {
                color = statusBarColor;
            }
            if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                RunOnUiThread(() =>
                {
                    try
                    {
                        this.currentStatusBarColor = color;
                        if (!string.IsNullOrEmpty(color))
                        {
                            this.Window.SetStatusBarColor(global::Android.Graphics.Color.ParseColor(color));
                        }
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine(e.Message);
                    }
                });
            }
        }
        public void SetNavigationBarColor(global::Android.Graphics.Color color)
        {
            RunOnUiThread(() =>
            {
                try
                {
                    this.Window.SetNavigationBarColor(color); // Changes back button/bottom bar
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e.Message);
                }
            });
        }
    }
}
