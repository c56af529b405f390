/*
 * Wraps a delegate as a legacy WebRTC stats observer, forwarding the completed report array to
 * onComplete when one was given.
 */
using System;
using Xam.WebRtc.Android;

namespace TallaLio.Android
{
    public class StatsObserver : Java.Lang.Object, IStatsObserver
    {
        public Action<StatsReport[]> onComplete;

        public static StatsObserver OnStatsComplete(Action<StatsReport[]> onComplete)
        {
            return new StatsObserver(onComplete);
        }

        public StatsObserver(Action<StatsReport[]> onComplete = null)
        {
            this.onComplete = onComplete;
        }


        public void OnComplete(StatsReport[] reports)
        {
            this.onComplete?.Invoke(reports);
        }

    }
}
