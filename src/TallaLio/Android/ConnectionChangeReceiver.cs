/*
 * Receives connectivity and Wi‑Fi state broadcasts, reads the active network and tells Wi‑Fi apart
 * from mobile data; nothing else is read or changed.
 */
using System;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Net;

namespace TallaLio.Android
{
    /// <summary>
    /// The attributes register the receiver in the generated manifest for both broadcast actions,
    /// so no code has to register it.
    /// </summary>
    [BroadcastReceiver(Enabled = true, Label = "Network Change Receiver")]
    [IntentFilter(new[] { "android.net.conn.CONNECTIVITY_CHANGE", "android.net.wifi.WIFI_STATE_CHANGED" })]
    public class ConnectionChangeReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            var cm = (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);
            NetworkInfo activeNetwork = cm.ActiveNetworkInfo;

            // With no active network, as when the device is offline, the type is not checked.
            if (activeNetwork != null)
            {
                if (activeNetwork.Type == ConnectivityType.Wifi)
                {
                    // connected to wifi
                }
                else if (activeNetwork.Type == ConnectivityType.Mobile)
                {
                    // connected to the mobile provider's data plan
                }
            }
        }
    }
}
