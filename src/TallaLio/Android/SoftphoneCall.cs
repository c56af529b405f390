using System;

using Java.Interop;

namespace TallaLio.Android
{
    public delegate void InvalidateDelegate(EventArgs args);

    /// <summary>
    /// Values start at 1, so a default zero value matches no state.
    /// </summary>
    public enum SoftphoneCallState
    {
        Terminated = 1,
        Ringing = 2,
        Paused = 3,
        Connected = 4
    }

    /// <summary>
    /// A partial update: "time" redraws only the duration.
    /// </summary>
    public class CallInvalidateEventArgs : EventArgs
    {
        public string TypeOfUpdate { get; set; }
    }

    /// <summary>
    /// One call as the call screen, top bar and notification show it. Times are in UTC; while
    /// answered, a one-second tick raises a "time" update, half-way through each second of the
    /// call so that each second shows once, in order.
    /// </summary>
    public class SoftphoneCall
    {
        private System.Threading.Timer tick;

        public SoftphoneCall(object call, string displayName, string otherPart)
        {
            BaseCall = call;
            DisplayName = displayName;
            OtherPart = otherPart;
        }

        public event InvalidateDelegate InvalidateEvent;

        public object BaseCall { get; }
        public string DisplayName { get; }
        public string OtherPart { get; }
        public bool Incoming { get; set; } = true;
        public bool AudioMute { get; set; }
        public DateTime? Answered { get; private set; }
        public DateTime? Ended { get; private set; }

        public string Duration
        {
            get { return GetDuration(); }
        }

        public SoftphoneCallState GetState()
        {
            if (Ended.HasValue)
                return SoftphoneCallState.Terminated;
            if (Answered.HasValue)
                return SoftphoneCallState.Connected;
            return SoftphoneCallState.Ringing;
        }

        public void SetAnswered()
        {
            Answered = DateTime.UtcNow;
            tick = new System.Threading.Timer(state => InvalidateEvent?.Invoke(new CallInvalidateEventArgs { TypeOfUpdate = "time" }), null, 1500, 1000);
            Invalidate();
        }

        public void SetEnded()
        {
            Ended = DateTime.UtcNow;
            tick?.Dispose();
            tick = null;
            Invalidate();
        }

        /// <summary>
        /// A full redraw.
        /// </summary>
        public void Invalidate()
        {
            InvalidateEvent?.Invoke(null);
        }

        /// <summary>
        /// "mm:ss", or "h:mm:ss" past an hour; "" before the call is answered.
        /// </summary>
        public string GetDuration()
        {
            if (!Answered.HasValue)
                return "";
            TimeSpan span = (Ended ?? DateTime.UtcNow) - Answered.Value;
            if (span.TotalHours >= 1)
                return string.Format("{0}:{1:00}:{2:00}", (int)span.TotalHours, span.Minutes, span.Seconds);
            return string.Format("{0:00}:{1:00}", span.Minutes, span.Seconds);
        }

        public string GetStateRepresentation()
        {
            switch (GetState())
            {
                case SoftphoneCallState.Connected:
                    return "Pågående samtal";
                case SoftphoneCallState.Ringing:
                    return Incoming ? "Inkommande samtal" : "Startar samtal...";
                case SoftphoneCallState.Paused:
                    return "Parkerat samtal";
                default:
                    return "Samtalet avslutat";
            }
        }
    }

}
