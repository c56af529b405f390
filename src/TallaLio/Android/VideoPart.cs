/*
 * Groups one media stream with the renderer and overlay views that show it, lets the
 * microphone-muted icon be switched from any thread, and frees the renderer when the view is torn
 * down.
 */
using System;
using Android.Widget;
using Android.Views;
using Android.OS;
using Xam.WebRtc.Android;

namespace TallaLio.Android
{
    public class VideoPart
    {
        public MediaStream mainStream;
        public SurfaceViewRenderer mainStreamRenderer;

        /// <summary>
        /// Not set by the constructor; it stays null until other code assigns it.
        /// </summary>
        public MediaStream screenShareStream;

        public RelativeLayout videoPartContainer;
        public TextView textView;
        public RelativeLayout border;
        public RelativeLayout videoMutedOverlay;
        public ImageView micMutedImage;

        public String trackId;

        public VideoPart(MediaStream ms, String trackId, SurfaceViewRenderer mainStreamRenderer,
         RelativeLayout videoPartContainer, TextView textView, RelativeLayout border, RelativeLayout videoMutedOverlay, ImageView micMutedImage)
        {
            mainStream = ms;
            this.mainStreamRenderer = mainStreamRenderer;
            this.trackId = trackId;
            this.videoPartContainer = videoPartContainer;
            this.textView = textView;
            this.border = border;
            this.videoMutedOverlay = videoMutedOverlay;
            this.micMutedImage = micMutedImage;
        }

        public void SetMicMuted(bool muted)
        {
            // Views may only be changed on the UI thread, so the change is posted there and may
            // run after this method returns.
            WebviewActivity.GetInstance().RunOnUiThread(() => {
                // Gone rather than Invisible, so the hidden icon takes no layout space.
                micMutedImage.Visibility = muted ? ViewStates.Visible : ViewStates.Gone;
            });
        }

        public void Destroy()
        {
            // Release frees the renderer's native drawing resources before Dispose drops the
            // managed wrapper; a null renderer is skipped.
            if (mainStreamRenderer != null)
            {
                mainStreamRenderer.Release();
                mainStreamRenderer.Dispose();
            }
        }
    }
}
