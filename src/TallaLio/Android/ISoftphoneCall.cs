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

}
