/*
 * Plain data classes that JSON deserialization fills from a conference bridge event: the bridge,
 * its channels and each channel's caller. Field names match the JSON keys, including the
 * underscored ones.
 */
using System.Collections.Generic;

namespace PelteRo.Common.SIP.ConfBridge
{
    public class Wx3ConfBridgeInfo
    {
        public string type;
        public string timestamp;
        public Wx3Bridge bridge;
        /// <summary>
        /// Null when the JSON has no channels key, so check before iterating.
        /// </summary>
        public IList<Wx3Channel> channels;
    }

    public class Wx3Channel
    {
        public string id;
        public string track_id;
        public string secondary_track_id;
        public string name;
        public bool muted;
        public bool admin;
        public string state;
        public string language;
        public string creationTime;
        public Wx3Caller caller;
    }

    public class Wx3Caller
    {
        public string name;
        public string number;
    }

    public class Wx3Bridge
    {
        public string id;
        public string name;
        public string creationTime;
        public string video_mode;
        public string video_source_id;
    }
}
