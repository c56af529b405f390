/*
 * Drives the in-call banner. ShowTopbar subscribes to one SoftphoneCall's InvalidateEvent, each
 * invalidation refreshes the status and duration texts on the UI thread, and a missing or
 * terminated call hides the bar and drops the subscription. Taps on the view are re-raised as the
 * Click event.
 */
using System;
using Android.App;
using Android.Views;
using Android.Widget;
using Android.Webkit;

namespace TallaLio.Android
{
    public class TopBar
    {
        private Activity activity;
        public ViewGroup View;
        private SoftphoneCall call;
        private TextView statusText;
        private TextView durationText;
        private TextView extraText;

        public event EventHandler Click;
        public TopBar(Activity activity, ViewGroup topbar)
        {
            this.activity = activity;
            View = topbar;
            statusText = View.FindViewById<TextView>(TallaLio.Android.Resource.Id.callStatus);
            durationText = View.FindViewById<TextView>(TallaLio.Android.Resource.Id.callTime);
            extraText = View.FindViewById<TextView>(TallaLio.Android.Resource.Id.callExtra);
            View.Click += OnClick;
        }

        private void OnClick(object sender, EventArgs e)
        {
            Click?.Invoke(this, new EventArgs());
        }

        public void ShowTopbar(SoftphoneCall call)
        {
            // The previous call is unsubscribed first, so only one call's updates ever drive the
            // texts. CallUpdate runs once right away, so the texts are current before the bar
            // becomes visible.
            if (this.call != null)
                this.call.InvalidateEvent -= CallUpdate;
            this.call = call;
            call.InvalidateEvent += CallUpdate;

            CallUpdate(new EventArgs());
            activity.RunOnUiThread(() => View.Visibility = ViewStates.Visible);
        }

        public void HideTopbar()
        {
            activity.RunOnUiThread(() => View.Visibility = ViewStates.Gone);
            if (call != null)
                call.InvalidateEvent -= CallUpdate;
            call = null;
        }

        /// <summary>
        /// Connected and Ringing get status texts, with Ringing choosing between two by
        /// call.Incoming; any other live state, such as Paused, gets an empty status but still
        /// updates the duration.
        /// </summary>
        private void CallUpdate(EventArgs args)
        {
            var state = call?.GetState();

            if (state == null || state == SoftphoneCallState.Terminated)
            {
                // The bar is hidden only while visible; HideTopbar also clears call, so later
                // invalidations from that call no longer arrive.
                if(View.Visibility == ViewStates.Visible)
                {
                    HideTopbar();
                }
                return;
            }

            string status = "";
            switch (state)
            {
                case SoftphoneCallState.Connected:
                    status = "Pågående samtal";
                    break;
                case SoftphoneCallState.Ringing:
                    if (call.Incoming) status = "Inkommande samtal";
                    else status = "Startar samtal...";
                    break;
            }
            activity.RunOnUiThread(() =>
            {
                statusText.Text = status;
                // call is checked again inside the posted action because HideTopbar may clear it
                // before the UI thread runs this.
                if (call != null)
                {
                    durationText.Text = call.GetDuration();
                }
            });
        }
    }
}
