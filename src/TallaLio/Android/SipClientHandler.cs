using System;

namespace TallaLio.Android
{
    /// <summary>
    /// Base of the SIP clients. The static delegates are what the rest of the app calls; the
    /// client's constructor points them at itself, and until one exists they answer "no call, not
    /// registered".
    /// </summary>
    public abstract class SipClientHandler
    {
        public enum SipClientEvent
        {
            REGISTER_OK,
            REGISTER_FAIL,
            CALL_INCOMING,
            CALL_OUTGOING,
            CALL_ESTABLISHED,
            CALL_CLOSED
        }

        public enum SipClientType
        {
            JSSIP
        }

        public static Action Register = () => { };
        public static Action Unregister = () => { };
        public static Action<Action<bool>> CallHasVideo = (Action<bool> cb) => cb(false);
        public static Action<Action<bool>> CallActive = (Action<bool> cb) => cb(false);
        public static Action<Action<bool>> Registered = (Action<bool> cb) => cb(false);
        public static Func<string> GetPlatform = () => "android";
        // The same persisted UUID before and after a client exists.
        public static Func<string> GetUUID = () =>
        {
            System.IO.Directory.CreateDirectory(WebviewActivity.home);
            return JsSIPHandler.JsSIPGetUUID();
        };

        // Cleared when the user closes the video view, set again for the next call.
        public static bool videoViewShouldBeOpen = true;

        protected WebviewActivity activity;
        protected DeviceHandler deviceHandler;
        public string sipAccountUser;

        protected SipClientHandler(WebviewActivity activity, DeviceHandler deviceHandler)
        {
            this.activity = activity;
            this.deviceHandler = deviceHandler;
        }

        public abstract void Init(PelteRo.Common.SIP.SipAccount account, bool account_config_changed);
        public abstract void Answer(SoftphoneCall call);
        public abstract void ToggleAudio(SoftphoneCall call);
        public abstract void Hangup();
        public abstract string GetDisplayName(object baseCall);
        public abstract string GetOtherPart(object baseCall);
        public abstract SipClientType GetSipClientType();
        public abstract void OnCallEstablished(bool videoCall);
        public abstract void OnCallClosed();
        public abstract void StartVideoView();
        public abstract global::Android.Views.View GetVideoView();
        public abstract void UpdateVideoViewDuration(string currentDuration);
        public abstract void Dial(string number);
        public abstract void StartCapture();
        public abstract void StopCapture();
    }
}
