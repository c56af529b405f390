// Stand-in for Firebase Messaging and Instance ID, Play services (Android.Gms.Common, Tasks and
// Extensions) and Microsoft.AppCenter: services are available, the install's token is made once
// and kept in the data folder, and the host delivers FCM messages and new tokens.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Stubs;

namespace Firebase.Messaging
{
    public class FirebaseMessaging
    {
        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        public Android.Gms.Tasks.Task GetToken()
        {
            return new Android.Gms.Tasks.Task(Task.FromResult<Java.Lang.Object>(new Java.Lang.String(Firebase.Iid.FirebaseInstanceId.Instance.Token)));
        }
    }

    public class RemoteMessage : Java.Lang.Object
    {
        public RemoteMessage(IDictionary<string, string> data)
        {
            Data = new Dictionary<string, string>(data);
        }

        /// <summary>
        /// The data map: reading a missing key throws KeyNotFoundException, as Mono.Android's
        /// JavaDictionary does.
        /// </summary>
        public IDictionary<string, string> Data { get; }
    }

    public class FirebaseMessagingService : Service
    {
        public virtual void OnNewToken(string token)
        {
        }

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }
    }
}

namespace Firebase.Iid
{
    public class FirebaseInstanceId
    {
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        /// <summary>
        /// This install's token: made on first use and kept across starts.
        /// </summary>
        public string Token
        {
            set
            {
                var store = Host.Store("firebase");
                lock (store)
                    store["token"] = value;
                Host.Save("firebase");
            }
            get
            {
                var store = Host.Store("firebase");
                lock (store)
                {
                    if (!store.TryGetValue("token", out var token))
                    {
                        token = Guid.NewGuid().ToString("N");
                        store["token"] = token;
                        Host.Save("firebase");
                    }
                    return token;
                }
            }
        }
    }

    public class FirebaseInstanceIdService : Service
    {
        public virtual void OnTokenRefresh()
        {
        }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }
    }
}

namespace Android.Gms.Tasks
{
    public class Task : Java.Lang.Object
    {
        internal Task(Task<Java.Lang.Object> inner)
        {
            Inner = inner;
        }

        internal Task<Java.Lang.Object> Inner { get; }
    }
}

namespace Android.Gms.Extensions
{
    public static class TasksExtensions
    {
        public static TaskAwaiter<Java.Lang.Object> GetAwaiter(this Android.Gms.Tasks.Task task)
        {
            return task.Inner.GetAwaiter();
        }
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
    }

    public class GoogleApiAvailability
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        /// <summary>
        /// Play services on this device: ConnectionResult.Success unless the host says otherwise.
        /// </summary>
        public int Status { get; set; } = ConnectionResult.Success;

        public int IsGooglePlayServicesAvailable(Context context)
        {
            return Status;
        }

        public bool IsUserResolvableError(int errorCode)
        {
            return errorCode == ConnectionResult.ServiceMissing;
        }

        public string GetErrorString(int errorCode)
        {
            return errorCode == ConnectionResult.ServiceMissing ? "SERVICE_MISSING" : "UNKNOWN_ERROR_CODE(" + errorCode + ")";
        }
    }
}

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static string AppSecret { get; private set; }
        public static Type[] Services { get; private set; }

        public static void Start(string appSecret, params Type[] services)
        {
            AppSecret = appSecret;
            Services = services;
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
    }
}

namespace Stubs
{
    public static class Push
    {
        /// <summary>
        /// Firebase delivers an FCM message (its data map) to the app's messaging service, on a
        /// thread of its own as on a device.
        /// </summary>
        public static System.Threading.Tasks.Task Deliver(IDictionary<string, string> data)
        {
            var service = Service<Firebase.Messaging.FirebaseMessagingService>();
            return System.Threading.Tasks.Task.Run(() => service.OnMessageReceived(new Firebase.Messaging.RemoteMessage(data)));
        }

        /// <summary>
        /// Firebase gives this install a new token and tells the app's messaging service.
        /// </summary>
        public static System.Threading.Tasks.Task NewToken(string token)
        {
            Firebase.Iid.FirebaseInstanceId.Instance.Token = token;
            var service = Service<Firebase.Messaging.FirebaseMessagingService>();
            return System.Threading.Tasks.Task.Run(() => service.OnNewToken(token));
        }

        /// <summary>
        /// Firebase gives this install a new token and tells the app's instance ID service.
        /// </summary>
        public static System.Threading.Tasks.Task RefreshToken(string token)
        {
            Firebase.Iid.FirebaseInstanceId.Instance.Token = token;
            var service = Service<Firebase.Iid.FirebaseInstanceIdService>();
            return System.Threading.Tasks.Task.Run(() => service.OnTokenRefresh());
        }

        private static T Service<T>() where T : Service
        {
            var type = System.Linq.Enumerable.First(Host.App.GetTypes(), t => typeof(T).IsAssignableFrom(t));
            lock (Host.Services)
            {
                if (!Host.Services.TryGetValue(type, out var service))
                {
                    service = (Service)Activator.CreateInstance(type);
                    Host.Services[type] = service;
                    service.OnCreate();
                }
                return (T)service;
            }
        }
    }
}
