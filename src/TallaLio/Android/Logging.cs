/*
 * Sends log messages and exceptions to Sentry from thread-pool work items, so callers never wait
 * on network I/O. Init configures the SDK, caches the app name, version code and Android version
 * from the activity, and sets isInit. Until then, every method except the console print in
 * Exception drops its input. Each level builds its event through CreateEvent, which adds user, OS
 * and app context, and sends it with one shared, lazily created SentryClient.
 */
using System;
using System.Threading;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System.Collections.Generic;
using Sentry;
using Sentry.Protocol;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Android.OS;

namespace TallaLio.Android
{
    class Logging
    {
        /// <summary>
        /// Read once at type initialisation and used by both SentrySdk.Init and the shared client,
        /// so a change to the environment variable afterwards has no effect.
        /// </summary>
        private static readonly string SentryProject = Environment.GetEnvironmentVariable("TALLALIO_SENTRY_DSN") ?? "https://SENTRY_PUBLIC_KEY@sentry.io/SENTRY_PROJECT_ID";
        private static Sentry.Protocol.User SentryUser = null;
        private static string AppName = null;
        private static int AppVersion = 0;
        private static string AndroidVersion = null;
        private static bool isInit = false;
        public static bool IsInit { get => isInit; }

        /// <summary>
        /// Must run after WebviewActivity.GetInstance() returns an activity; the cached name and
        /// versions then appear in every event CreateEvent builds.
        /// </summary>
        public static void Init()
        {
            SentrySdk.Init(SentryProject);

            WebviewActivity activity = WebviewActivity.GetInstance();
            AppName = activity.GetApplicationName();
            AppVersion = activity.GetApplicationVersionCode();
            AndroidVersion = activity.GetAndroidVersion();

            isInit = true;
        }

        public static void SetUser(string user)
        {
            SentryUser = new Sentry.Protocol.User { Username = user };
        }

        /// <summary>
        /// If no user has been set, a fallback user is built from the stored account JSON. For
        /// example, {"sip_user":"100","extension":"pbx","port":"5060"} gives "100@pbx:5060
        /// (WebRTC)", and without a port it gives "100:unknownhost (WebRTC)". The second append
        /// always adds text, so the result is never empty.
        /// </summary>
        private static SentryEvent CreateEvent(string message, SentryLevel level, string data)
        {
            if (SentryUser == null)
            {
                // Try to set user / username from Preferences
                try
                {
                    String info = Xamarin.Essentials.Preferences.Get("webrtc_account_json", "");
                    if (!String.IsNullOrEmpty(info))
                    {
                        // JSON that is not a flat string-to-string object throws here, and the
                        // empty catch lets the event go out without a user.
                        Dictionary<string, string> map = JsonConvert.DeserializeObject<Dictionary<string, string>>(info);

                        String username = "";

                        map.TryGetValue("sip_user", out string sipUser);
                        map.TryGetValue("extension", out string extension);
                        map.TryGetValue("port", out string port);

                        username += !String.IsNullOrEmpty(sipUser) ? sipUser : "";
                        username += !String.IsNullOrEmpty(extension) && !String.IsNullOrEmpty(port) ? "@" + extension + ":" + port : ":unknownhost";

                        if (!String.IsNullOrEmpty(username))
                        {
                            SetUser(username + " (WebRTC)");
                        }
                    }
                }
                catch (Exception ex)
                {

                }
            }

            SentryEvent sentryEvent = new SentryEvent
            {
                Message = message
            };
             
            // The message gets the app name and username as a prefix only when a user is known;
            // otherwise it is sent as given.
            if (SentryUser != null)
            {
                sentryEvent.Message = AppName + " " + SentryUser.Username + " " + message;
                sentryEvent.User = SentryUser;
            }

            sentryEvent.Level = level;

            sentryEvent.Contexts.OperatingSystem.Name = "Android";
            sentryEvent.Contexts.OperatingSystem.Version = AndroidVersion;

            // The build type is always reported as "RELEASE", whatever build is running.
            sentryEvent.Contexts.App.BuildType = "RELEASE";
            sentryEvent.Contexts.App.Build = AppVersion + "";
            sentryEvent.Contexts.App.Name = AppName ?? "";

            if (data != null)
            {
                try
                {
                    sentryEvent.SetExtra("data", data.Trim());
                }
                catch (Exception e)
                {
                }
            }

            return sentryEvent;
        }

        // One client, with its background worker and HTTP connection, sends every event.
        private static readonly Lazy<SentryClient> Client = new Lazy<SentryClient>(() => new SentryClient(new SentryOptions()
        {
            Dsn = new Dsn(SentryProject)
        }));

        private static SentryClient GetClient()
        {
            return Client.Value;
        }

        public static void Info(string message)
        {
            Info(message, null);
        }

        public static void Info(string message, string data)
        {
            // Messages containing this known noise text are dropped, even before the isInit check.
            if (message.Contains("# SIP accounts - one account per line"))
                return;

            if (!isInit)
                return;

            // Events are queued independently, so two calls in a row may reach Sentry in either
            // order.
            ThreadPool.QueueUserWorkItem(o =>
            {
                SentryClient sentryClient = GetClient();
                var sentryEvent = CreateEvent(message, SentryLevel.Info, data);
                sentryClient.CaptureEvent(sentryEvent);
            });

        }

        public static void Warning(string message)
        {
            Warning(message, null);
        }

        public static void Warning(string message, string data)
        {
            // These two substrings mark warnings that are discarded before anything is queued.
            if (message.Contains("play: /usr/local/share/baresip/ring.wav: No such file or directory"))
                return;

            if (message.Contains("config: too many DNS nameservers"))
                return;

            if (!isInit)
                return;

            ThreadPool.QueueUserWorkItem(o =>
            {
                SentryClient sentryClient = GetClient();
                var sentryEvent = CreateEvent(message, SentryLevel.Warning, data);
                sentryClient.CaptureEvent(sentryEvent);
            });

        }

        public static void Debug(string message)
        {
            Debug(message, null);
        }

        public static void Debug(string message, string data)
        {
            if (!isInit)
                return;

            ThreadPool.QueueUserWorkItem(o =>
            {
                SentryClient sentryClient = GetClient();
                var sentryEvent = CreateEvent(message, SentryLevel.Debug, data);
                sentryClient.CaptureEvent(sentryEvent);
            });

        }

        public static void Error(string message)
        {
            Error(message, null);
        }

        public static void Error(string message, string data)
        {
            if (!isInit)
                return;

            ThreadPool.QueueUserWorkItem(o =>
            {
                SentryClient sentryClient = GetClient();
                var sentryEvent = CreateEvent(message, SentryLevel.Error, data);
                sentryClient.CaptureEvent(sentryEvent);
            });

        }

        public static void Fatal(string message)
        {
            Fatal(message, null);
        }

        public static void Fatal(string message, string data)
        {
            if (!isInit)
                return;

            ThreadPool.QueueUserWorkItem(o =>
            {
                SentryClient sentryClient = GetClient();
                var sentryEvent = CreateEvent(message, SentryLevel.Fatal, data);
                sentryClient.CaptureEvent(sentryEvent);
            });

        }

        /// <summary>
        /// The exception is always printed to the console, even before Init, and is sent to Sentry
        /// only after it.
        /// </summary>
        public static void Exception(Exception ex)
        {
            Console.WriteLine(ex);

            if (!isInit)
                return;

            ThreadPool.QueueUserWorkItem(o =>
            {
                GetClient().CaptureException(ex);
            });

        }
    }
}
