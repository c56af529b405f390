/*
 * Android broadcast receiver for the store's install-referrer intent. On receipt, it reads the
 * intent's "referrer" string extra into a local variable.
 */
using Android.App;
using Android.Content;
using Android.Runtime;

namespace TallaLio.Android
{
    [BroadcastReceiver(Enabled = true, Exported = true, Name = "com.prosyscs.dkcsv2.android.InstallReferrerReceiver")]
    [IntentFilter(new[] { "com.android.vending.INSTALL_REFERRER" })]
    public class InstallReferrerReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            var referrer = intent.GetStringExtra("referrer");
        }

    }
}
