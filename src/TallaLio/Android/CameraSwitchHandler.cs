/*
 * Callback for a WebRTC camera switch. On success it mirrors the local renderer only when the new
 * camera is front-facing and records that camera on the client. On success or error it clears the
 * client's switching flag.
 */
using System;
using Xam.WebRtc.Android;

namespace TallaLio.Android
{

    public class CameraSwitchHandler : Java.Lang.Object, ICameraVideoCapturerCameraSwitchHandler
    {

        private WebRtcClient webRtcClient;
        private SurfaceViewRenderer view;
        /// <summary>
        /// Direction requested when the switch began; it is applied only once the switch is
        /// reported done.
        /// </summary>
        private bool switchingToFrontFacing;

        public CameraSwitchHandler(WebRtcClient webRtcClient, SurfaceViewRenderer view, bool switchingToFrontFacing)
        {
            this.webRtcClient = webRtcClient;
            this.view = view;
            this.switchingToFrontFacing = switchingToFrontFacing;
        }

        public void OnCameraSwitchDone(bool p0)
        {
            // The renderer is optional, but the client flags are still updated without it.
            if (this.view != null)
            {
                this.view.SetMirror(this.switchingToFrontFacing);
            }
            webRtcClient.cameraIsFrontCamera = this.switchingToFrontFacing;
            webRtcClient.isSwitichingCamera = false;
        }

        public void OnCameraSwitchError(string errorDescription)
        {
            Console.WriteLine("OnCameraSwitchError " + errorDescription);
            webRtcClient.isSwitichingCamera = false;
        }
    }

}
