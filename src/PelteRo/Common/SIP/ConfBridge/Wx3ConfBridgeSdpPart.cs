/*
 * Links one media track to the conference channel that sends it, as read from a JSON list.
 */
namespace PelteRo.Common.SIP.ConfBridge
{
    public class Wx3ConfBridgeSdpPart
    {
        public string track_id;
        public string channel_id;
        public bool is_initial_track;

        /// <summary>
        /// Only the channel and track ids are compared, so two parts that differ only in
        /// is_initial_track are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            Wx3ConfBridgeSdpPart obj2 = obj as Wx3ConfBridgeSdpPart;

            if (obj2 == null)
                return false;

            return obj2.channel_id == channel_id && obj2.track_id == track_id;
        }
    }
}
