/*
 * Adapts a delegate to the WebRTC stats collector callback. Each delivered report goes to
 * onStatsDelivered, and nothing happens when no delegate is set.
 */
using Android.Util;
using System;
using Xam.WebRtc.Android;

namespace TallaLio.Android
{
    public class StatsCollector : Java.Lang.Object, IRTCStatsCollectorCallback
    {
        public Action<RTCStatsReport> onStatsDelivered;

        /// <summary>
        /// Factory for passing a lambda inline wherever a collector callback is expected.
        /// </summary>
        public static StatsCollector OnDelivered(Action<RTCStatsReport> onStatsDelivered)
        {
            return new StatsCollector(onStatsDelivered);
        }

        public StatsCollector(Action<RTCStatsReport> onStatsDelivered = null)
        {
            this.onStatsDelivered = onStatsDelivered;
        }
        
        public void OnStatsDelivered(RTCStatsReport report)
        {
            this.onStatsDelivered?.Invoke(report);
        }
        
    }
}
