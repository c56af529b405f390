using System;
using Xam.WebRtc.Android;

namespace TallaLio.Android
{
    /// <summary>
    /// Adapts delegates to the SDP observer callback: a created description goes to onCreate, a
    /// set description to onSet, and either failure to onFailure.
    /// </summary>
    public class SdpObserver : Java.Lang.Object, ISdpObserver
    {
        private Action onSet;
        private Action<SessionDescription> onCreate;
        private Action<string> onFailure;

        public static SdpObserver OnSet(Action onSet, Action<string> onFailure)
        {
            return new SdpObserver { onSet = onSet, onFailure = onFailure };
        }

        public static SdpObserver OnCreate(Action<SessionDescription> onCreate, Action<string> onFailure)
        {
            return new SdpObserver { onCreate = onCreate, onFailure = onFailure };
        }

        public void OnCreateSuccess(SessionDescription sdp)
        {
            this.onCreate?.Invoke(sdp);
        }

        public void OnSetSuccess()
        {
            this.onSet?.Invoke();
        }

        public void OnCreateFailure(string error)
        {
            this.onFailure?.Invoke(error);
        }

        public void OnSetFailure(string error)
        {
            this.onFailure?.Invoke(error);
        }
    }
}
