// Stand-in for Xam.WebRtc.Android, a media engine. No media flows: offers and answers are SDP
// text built from the tracks added and the remote offer's media sections, a remote description's
// msid lines become remote streams, and ICE gathering and connection states follow the
// descriptions as on a device. Observer callbacks come in order on a signalling thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;

namespace Xam.WebRtc.Android
{
    public interface IEglBaseContext
    {
    }

    public interface IEglBase
    {
        IEglBaseContext EglBaseContext { get; }
    }

    public static class EglBase
    {
        /// <summary>
        /// Returns an object with no EGL display or GL context behind it. The real EglBase.create
        /// sets up an EGL context that renderers and codec factories then share.
        /// </summary>
        public static IEglBase Create()
        {
            return new Egl();
        }

        private sealed class Egl : IEglBase, IEglBaseContext
        {
            public IEglBaseContext EglBaseContext
            {
                get { return this; }
            }
        }
    }

    public interface IVideoSink
    {
    }

    public interface ICapturerObserver
    {
    }

    public interface IVideoDecoderFactory
    {
    }

    public interface IVideoEncoderFactory
    {
    }

    public class DefaultVideoDecoderFactory : Java.Lang.Object, IVideoDecoderFactory
    {
        public DefaultVideoDecoderFactory(IEglBaseContext eglContext)
        {
        }
    }

    public class DefaultVideoEncoderFactory : Java.Lang.Object, IVideoEncoderFactory
    {
        public DefaultVideoEncoderFactory(IEglBaseContext eglContext, bool enableIntelVp8Encoder, bool enableH264HighProfile)
        {
        }
    }

    public static class RendererCommon
    {
        public enum ScalingType
        {
            ScaleAspectFit,
            ScaleAspectFill,
            ScaleAspectBalanced
        }

        public interface IRendererEvents
        {
        }
    }

    public class SurfaceViewRenderer : global::Android.Views.View, IVideoSink
    {
        public SurfaceViewRenderer(Context context) : base(context)
        {
        }

        public bool Mirror { get; private set; }
        public bool HardwareScaler { get; private set; }
        public RendererCommon.ScalingType ScalingType { get; private set; }
        public bool Initialized { get; private set; }

        public void SetMirror(bool mirror)
        {
            Mirror = mirror;
        }

        public void SetEnableHardwareScaler(bool enabled)
        {
            HardwareScaler = enabled;
        }

        public void SetScalingType(RendererCommon.ScalingType scalingType)
        {
            ScalingType = scalingType;
        }

        public void Init(IEglBaseContext sharedContext, RendererCommon.IRendererEvents rendererEvents)
        {
            Initialized = true;
        }

        public void Release()
        {
            Initialized = false;
        }
    }

    public class SurfaceTextureHelper : Java.Lang.Object
    {
        public static SurfaceTextureHelper Create(string threadName, IEglBaseContext sharedContext)
        {
            return new SurfaceTextureHelper();
        }
    }

    public interface ICameraVideoCapturerCameraSwitchHandler
    {
        void OnCameraSwitchDone(bool isFrontCamera);
        void OnCameraSwitchError(string errorDescription);
    }

    public interface ICameraVideoCapturerCameraEventsHandler
    {
    }

    public interface ICameraVideoCapturer
    {
        void Initialize(SurfaceTextureHelper surfaceTextureHelper, Context context, ICapturerObserver capturerObserver);
        void StartCapture(int width, int height, int framerate);
        void StopCapture();
        void SwitchCamera(ICameraVideoCapturerCameraSwitchHandler switchEventsHandler);
    }

    /// <summary>
    /// The device's cameras: "0" faces back, "1" faces front.
    /// </summary>
    public class Camera2Enumerator : Java.Lang.Object
    {
        public Camera2Enumerator(Context context)
        {
        }

        /// <summary>
        /// The names are fixed here and the device is never queried. The real enumerator lists the
        /// camera ids that the camera service reports, which may be more, fewer or none.
        /// </summary>
        public string[] GetDeviceNames()
        {
            return new[] { "0", "1" };
        }

        public bool IsFrontFacing(string deviceName)
        {
            return deviceName == "1";
        }

        public bool IsBackFacing(string deviceName)
        {
            return deviceName == "0";
        }

        public ICameraVideoCapturer CreateCapturer(string deviceName, ICameraVideoCapturerCameraEventsHandler eventsHandler)
        {
            return new CameraCapturer { Device = deviceName };
        }
    }

    public class CameraCapturer : Java.Lang.Object, ICameraVideoCapturer
    {
        public static CameraCapturer Last { get; private set; }

        public string Device { get; set; }
        public bool Capturing { get; private set; }
        public (int Width, int Height, int Framerate) Format { get; private set; }

        public void Initialize(SurfaceTextureHelper surfaceTextureHelper, Context context, ICapturerObserver capturerObserver)
        {
            Last = this;
        }

        /// <summary>
        /// Only records the format and sets a flag. No camera opens and no frames reach the
        /// capturer observer, unlike the real capturer, which streams frames there.
        /// </summary>
        public void StartCapture(int width, int height, int framerate)
        {
            Format = (width, height, framerate);
            Capturing = true;
        }

        public void StopCapture()
        {
            Capturing = false;
        }

        /// <summary>
        /// Toggles between "0" and "1" and reports success on a pool thread. The real capturer
        /// calls OnCameraSwitchError when there is no second camera to switch to.
        /// </summary>
        public void SwitchCamera(ICameraVideoCapturerCameraSwitchHandler switchEventsHandler)
        {
            Device = Device == "1" ? "0" : "1";
            Task.Run(() => switchEventsHandler?.OnCameraSwitchDone(Device == "1"));
        }
    }

    public class MediaConstraints : Java.Lang.Object
    {
    }

    public class MediaSource : Java.Lang.Object
    {
    }

    public class VideoSource : MediaSource
    {
        public ICapturerObserver CapturerObserver { get; } = new Observer();

        private sealed class Observer : ICapturerObserver
        {
        }
    }

    public class AudioSource : MediaSource
    {
    }

    public abstract class MediaStreamTrack : Java.Lang.Object
    {
        private readonly string id;
        private bool enabled = true;

        protected MediaStreamTrack(string id)
        {
            this.id = id;
        }

        public abstract string Kind();

        public string Id()
        {
            return id;
        }

        public bool Enabled()
        {
            return enabled;
        }

        public bool SetEnabled(bool enable)
        {
            enabled = enable;
            return true;
        }
    }

    public class VideoTrack : MediaStreamTrack
    {
        public VideoTrack(string id) : base(id)
        {
        }

        public List<IVideoSink> Sinks { get; } = new List<IVideoSink>();

        public override string Kind()
        {
            return "video";
        }

        /// <summary>
        /// Only keeps the sink in a list. The real track delivers each captured or decoded frame to
        /// every sink added.
        /// </summary>
        public void AddSink(IVideoSink sink)
        {
            lock (Sinks)
                Sinks.Add(sink);
        }
    }

    public class AudioTrack : MediaStreamTrack
    {
        public AudioTrack(string id) : base(id)
        {
        }

        public double Volume { get; private set; } = 1;

        public override string Kind()
        {
            return "audio";
        }

        public void SetVolume(double volume)
        {
            Volume = volume;
        }
    }

    public class MediaStream : Java.Lang.Object
    {
        public MediaStream(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public IList<AudioTrack> AudioTracks { get; } = new List<AudioTrack>();
        public IList<VideoTrack> VideoTracks { get; } = new List<VideoTrack>();
    }

    public class SessionDescription : Java.Lang.Object
    {
        public enum SdpType
        {
            Offer,
            Pranswer,
            Answer
        }

        public SessionDescription(SdpType type, string description)
        {
            Type = type;
            Description = description;
        }

        public SdpType Type { get; }
        public string Description { get; }
    }

    public class IceCandidate : Java.Lang.Object
    {
        public IceCandidate(string sdpMid, int sdpMLineIndex, string sdp)
        {
            SdpMid = sdpMid;
            SdpMLineIndex = sdpMLineIndex;
            Sdp = sdp;
        }

        public string SdpMid { get; }
        public int SdpMLineIndex { get; }
        public string Sdp { get; }
        public string ServerUrl { get; } = "";
    }

    public interface ISdpObserver
    {
        void OnCreateSuccess(SessionDescription sdp);
        void OnSetSuccess();
        void OnCreateFailure(string error);
        void OnSetFailure(string error);
    }

    public class RtpSender : Java.Lang.Object
    {
        private readonly MediaStreamTrack track;
        private readonly string id = Guid.NewGuid().ToString();

        public RtpSender(MediaStreamTrack track, IList<string> streamIds)
        {
            this.track = track;
            StreamIds = streamIds;
        }

        public IList<string> StreamIds { get; }

        public MediaStreamTrack Track()
        {
            return track;
        }

        public string Id()
        {
            return id;
        }
    }

    public class RtpReceiver : Java.Lang.Object
    {
    }

    public class RtpTransceiver : Java.Lang.Object
    {
    }

    public class CandidatePairChangeEvent : Java.Lang.Object
    {
    }

    public class DataChannel : Java.Lang.Object
    {
        public interface IObserver
        {
            void OnBufferedAmountChange(long previousAmount);
            void OnMessage(Buffer buffer);
            void OnStateChange();
        }

        public class Buffer : Java.Lang.Object
        {
        }
    }

    public interface IStatsObserver
    {
        void OnComplete(StatsReport[] reports);
    }

    public class StatsReport : Java.Lang.Object
    {
    }

    public interface IRTCStatsCollectorCallback
    {
        void OnStatsDelivered(RTCStatsReport report);
    }

    public class RTCStats : Java.Lang.Object
    {
        public RTCStats(string type, string id, IDictionary<string, object> members)
        {
            Type = type;
            Id = id;
            Members = members;
        }

        public string Type { get; }
        public string Id { get; }
        public IDictionary<string, object> Members { get; }

        public override string ToString()
        {
            return "{ type: " + Type + ", id: " + Id + ", " + string.Join(", ", Members.Select(m => m.Key + ": " + m.Value)) + " }";
        }
    }

    public class RTCStatsReport : Java.Lang.Object
    {
        public RTCStatsReport(IDictionary<string, RTCStats> statsMap)
        {
            StatsMap = statsMap;
        }

        public IDictionary<string, RTCStats> StatsMap { get; }
    }

    public class PeerConnectionFactory : Java.Lang.Object
    {
        public static bool Initialized { get; private set; }

        /// <summary>
        /// Only sets a flag. The real call loads and initializes the native library, which must
        /// happen before any factory is built.
        /// </summary>
        public static void Initialize(InitializationOptions options)
        {
            Initialized = true;
        }

        public static Builder InvokeBuilder()
        {
            return new Builder();
        }

        public VideoSource CreateVideoSource(bool isScreencast)
        {
            return new VideoSource();
        }

        /// <summary>
        /// The source argument is ignored, so nothing feeds this track. In the real library the
        /// track carries its source's frames.
        /// </summary>
        public VideoTrack CreateVideoTrack(string id, VideoSource source)
        {
            return new VideoTrack(id);
        }

        public AudioSource CreateAudioSource(MediaConstraints constraints)
        {
            return new AudioSource();
        }

        public AudioTrack CreateAudioTrack(string id, AudioSource source)
        {
            return new AudioTrack(id);
        }

        public PeerConnection CreatePeerConnection(PeerConnection.RTCConfiguration rtcConfig, PeerConnection.IObserver observer)
        {
            return new PeerConnection(rtcConfig, observer);
        }

        public class Options : Java.Lang.Object
        {
        }

        public class InitializationOptions : Java.Lang.Object
        {
            public static Builder InvokeBuilder(Context context)
            {
                return new Builder();
            }

            public class Builder : Java.Lang.Object
            {
                public InitializationOptions CreateInitializationOptions()
                {
                    return new InitializationOptions();
                }
            }
        }

        /// <summary>
        /// The setters ignore their arguments, and the factory built holds no codecs. The real
        /// builder passes the decoder, encoder and options to the native factory.
        /// </summary>
        public class Builder : Java.Lang.Object
        {
            public Builder SetVideoDecoderFactory(IVideoDecoderFactory factory)
            {
                return this;
            }

            public Builder SetVideoEncoderFactory(IVideoEncoderFactory factory)
            {
                return this;
            }

            public Builder SetOptions(Options options)
            {
                return this;
            }

            public PeerConnectionFactory CreatePeerConnectionFactory()
            {
                return new PeerConnectionFactory();
            }
        }
    }

    public class PeerConnection : Java.Lang.Object
    {
        public enum IceGatheringState { New, Gathering, Complete }
        public enum IceConnectionState { New, Checking, Connected, Completed, Failed, Disconnected, Closed }
        public enum PeerConnectionState { New, Connecting, Connected, Disconnected, Failed, Closed }
        public enum SignalingState { Stable, HaveLocalOffer, HaveLocalPranswer, HaveRemoteOffer, HaveRemotePranswer, Closed }
        public enum SdpSemantics { PlanB, UnifiedPlan }
        public enum TcpCandidatePolicy { Enabled, Disabled }

        public interface IObserver
        {
            void OnAddStream(MediaStream stream);
            void OnAddTrack(RtpReceiver receiver, MediaStream[] mediaStreams);
            void OnConnectionChange(PeerConnectionState newState);
            void OnDataChannel(DataChannel dataChannel);
            void OnIceCandidate(IceCandidate candidate);
            void OnIceCandidatesRemoved(IceCandidate[] candidates);
            void OnIceConnectionChange(IceConnectionState newState);
            void OnIceConnectionReceivingChange(bool receiving);
            void OnIceGatheringChange(IceGatheringState newState);
            void OnRemoveStream(MediaStream stream);
            void OnRenegotiationNeeded();
            void OnSelectedCandidatePairChanged(CandidatePairChangeEvent e);
            void OnSignalingChange(SignalingState newState);
            void OnTrack(RtpTransceiver transceiver);
        }

        public class IceServer : Java.Lang.Object
        {
        }

        public class RTCConfiguration : Java.Lang.Object
        {
            public RTCConfiguration(IList<IceServer> iceServers)
            {
                IceServers = iceServers;
            }

            public IList<IceServer> IceServers { get; }
            public SdpSemantics SdpSemantics { get; set; }
            public int IceCandidatePoolSize { get; set; }
            public bool DisableIpv6 { get; set; }
            public TcpCandidatePolicy TcpCandidatePolicy { get; set; }
        }

        private static readonly Regex Msid = new Regex(@"msid:(\S+) (\S+)");
        private readonly IObserver observer;
        private readonly List<RtpSender> senders = new List<RtpSender>();
        private readonly Dictionary<string, MediaStream> remoteStreams = new Dictionary<string, MediaStream>();
        private readonly List<IceCandidate> remoteCandidates = new List<IceCandidate>();
        private readonly object sync = new object();
        private Task signalling = Task.CompletedTask;
        private IceConnectionState iceState = IceConnectionState.New;
        private long sessionVersion;
        private bool gathered;
        private const string Candidate = "candidate:1 1 udp 2122260223 127.0.0.1 9 typ host";

        internal PeerConnection(RTCConfiguration configuration, IObserver observer)
        {
            Configuration = configuration;
            this.observer = observer;
        }

        public RTCConfiguration Configuration { get; }
        public SessionDescription LocalDescription { get; private set; }
        public SessionDescription RemoteDescription { get; private set; }

        public IList<RtpSender> Senders
        {
            get
            {
                lock (sync)
                    return senders.ToList();
            }
        }

        private void Signal(Action action)
        {
            lock (sync)
            {
                signalling = signalling.ContinueWith(_ =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("PeerConnection observer: " + e);
                    }
                });
            }
        }

        public PeerConnectionState ConnectionState()
        {
            switch (iceState)
            {
                case IceConnectionState.Connected:
                case IceConnectionState.Completed:
                    return PeerConnectionState.Connected;
                case IceConnectionState.Checking:
                    return PeerConnectionState.Connecting;
                case IceConnectionState.Closed:
                    return PeerConnectionState.Closed;
                default:
                    return PeerConnectionState.New;
            }
        }

        /// <summary>
        /// No OnRenegotiationNeeded is fired here, though the real library fires it after a track
        /// is added. Adding the same track again simply gives a second sender.
        /// </summary>
        public RtpSender AddTrack(MediaStreamTrack track, IList<string> streamIds)
        {
            var sender = new RtpSender(track, streamIds);
            lock (sync)
                senders.Add(sender);
            return sender;
        }

        private bool Closed(Action<string> fail)
        {
            lock (sync)
            {
                if (iceState != IceConnectionState.Closed)
                    return false;
            }
            Signal(() => fail("InvalidStateError: the peer connection is closed"));
            return true;
        }

        public void CreateOffer(ISdpObserver sdpObserver, MediaConstraints constraints)
        {
            if (Closed(sdpObserver.OnCreateFailure))
                return;
            var kinds = Senders.Select(s => s.Track().Kind()).Distinct().Select((k, i) => (k, i.ToString(), (List<string>)null));
            string sdp = BuildSdp(kinds);
            Signal(() => sdpObserver.OnCreateSuccess(new SessionDescription(SessionDescription.SdpType.Offer, sdp)));
        }

        /// <summary>
        /// Answers each media section of the remote offer with its payload types, in the direction
        /// that answers the offered one, sending a local track of its kind where one is added.
        /// </summary>
        public void CreateAnswer(ISdpObserver sdpObserver, MediaConstraints constraints)
        {
            if (Closed(sdpObserver.OnCreateFailure))
                return;
            var offer = RemoteDescription;
            if (offer == null || offer.Type != SessionDescription.SdpType.Offer)
            {
                Signal(() => sdpObserver.OnCreateFailure("CreateAnswer called without a remote offer"));
                return;
            }
            string sdp = BuildSdp(Sections(offer.Description));
            Signal(() => sdpObserver.OnCreateSuccess(new SessionDescription(SessionDescription.SdpType.Answer, sdp)));
        }

        private string BuildSdp(IEnumerable<(string Kind, string Mid, List<string> Offered)> sections)
        {
            var list = sections.ToList();
            var unused = Senders.ToList();
            var sdp = new StringBuilder();
            sdp.Append("v=0\r\no=- ").Append(GetHashCode()).Append(' ').Append(++sessionVersion).Append(" IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n");
            sdp.Append("a=group:BUNDLE ").Append(string.Join(" ", list.Select(s => s.Mid))).Append("\r\n");
            foreach (var (kind, mid, offered) in list)
            {
                var sender = unused.FirstOrDefault(s => s.Track().Kind() == kind);
                string direction = Direction(offered, sender != null);
                if (direction.StartsWith("send"))
                    unused.Remove(sender);
                else
                    sender = null;
                string[] formats = offered == null ? new[] { kind == "audio" ? "111" : "96" } : offered[0].Split(' ').Skip(3).ToArray();
                sdp.Append("m=").Append(kind).Append(" 9 UDP/TLS/RTP/SAVPF ").Append(string.Join(" ", formats)).Append("\r\n");
                sdp.Append("c=IN IP4 0.0.0.0\r\na=mid:").Append(mid).Append("\r\n");
                sdp.Append("a=").Append(direction).Append("\r\n");
                if (sender != null)
                    sdp.Append("a=msid:").Append(sender.StreamIds.FirstOrDefault() ?? "-").Append(' ').Append(sender.Track().Id()).Append("\r\n");
                if (offered == null)
                    sdp.Append(kind == "audio" ? "a=rtpmap:111 opus/48000/2\r\n" : "a=rtpmap:96 VP8/90000\r\n");
                else
                    foreach (var line in offered.Where(l => formats.Any(f => l.StartsWith("a=rtpmap:" + f + " ") || l.StartsWith("a=fmtp:" + f + " "))))
                        sdp.Append(line).Append("\r\n");
            }
            return sdp.ToString();
        }

        /// <summary>
        /// Our direction for a section: sendrecv in an offer; in an answer, what answers the
        /// offered direction (sendrecv when none is given), sending only with a local track.
        /// </summary>
        private static string Direction(List<string> offered, bool hasTrack)
        {
            string direction = offered?.FirstOrDefault(l => l == "a=sendrecv" || l == "a=sendonly" || l == "a=recvonly" || l == "a=inactive")?.Substring(2);
            switch (direction)
            {
                case "sendonly":
                    return "recvonly";
                case "recvonly":
                    return hasTrack ? "sendonly" : "inactive";
                case "inactive":
                    return "inactive";
                default:
                    return hasTrack ? "sendrecv" : "recvonly";
            }
        }

        /// <summary>
        /// Each media section: its kind, its mid (else its index) and its lines, the m-line first.
        /// </summary>
        private static List<(string Kind, string Mid, List<string> Lines)> Sections(string sdp)
        {
            var sections = new List<(string, string, List<string>)>();
            foreach (var line in sdp.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                if (line.StartsWith("m="))
                    sections.Add((line.Substring(2).Split(' ')[0], sections.Count.ToString(), new List<string> { line }));
                else if (sections.Count > 0)
                {
                    var last = sections[sections.Count - 1];
                    if (line.StartsWith("a=mid:"))
                        sections[sections.Count - 1] = (last.Item1, line.Substring(6), last.Item3);
                    last.Item3.Add(line);
                }
            }
            return sections;
        }

        /// <summary>
        /// The description with the gathered candidate under each media section, as a device's
        /// local description holds them once gathering is complete.
        /// </summary>
        private static SessionDescription WithCandidates(SessionDescription description)
        {
            string sdp = description.Description;
            var text = new StringBuilder(sdp.Substring(0, sdp.IndexOf("\r\nm=") + 2));
            foreach (var section in Sections(sdp))
                text.Append(string.Join("\r\n", section.Lines.Where(l => l != ""))).Append("\r\na=").Append(Candidate).Append("\r\n");
            return new SessionDescription(description.Type, text.ToString());
        }

        /// <summary>
        /// The first local description starts ICE gathering: a host candidate for each media
        /// section, then Complete. A connection gathers once; later descriptions carry the
        /// candidates already gathered.
        /// </summary>
        public void SetLocalDescription(ISdpObserver sdpObserver, SessionDescription sdp)
        {
            if (Closed(sdpObserver.OnSetFailure))
                return;
            bool gather;
            lock (sync)
            {
                gather = !gathered;
                gathered = true;
                LocalDescription = gather ? sdp : WithCandidates(sdp);
            }
            Signal(() =>
            {
                sdpObserver.OnSetSuccess();
                observer.OnSignalingChange(sdp.Type == SessionDescription.SdpType.Offer ? SignalingState.HaveLocalOffer : SignalingState.Stable);
                if (!gather)
                    return;
                observer.OnIceGatheringChange(IceGatheringState.Gathering);
                var sections = Sections(sdp.Description);
                for (int i = 0; i < sections.Count; i++)
                    observer.OnIceCandidate(new IceCandidate(sections[i].Mid, i, Candidate));
                lock (sync)
                {
                    if (LocalDescription == sdp)
                        LocalDescription = WithCandidates(sdp);
                }
                observer.OnIceGatheringChange(IceGatheringState.Complete);
            });
            Signal(ConnectWhenReady);
        }

        /// <summary>
        /// The remote streams are those its msid lines name; streams no longer named are removed.
        /// Text without a v= line or a media section is refused.
        /// </summary>
        public void SetRemoteDescription(ISdpObserver sdpObserver, SessionDescription sdp)
        {
            if (Closed(sdpObserver.OnSetFailure))
                return;
            // Only a v= line and at least one m= line are checked. The signaling state is not
            // checked, so an answer is accepted without a local offer, which the real library
            // refuses.
            if (!sdp.Description.Split('\n').Any(l => l.StartsWith("v=")) || Sections(sdp.Description).Count == 0)
            {
                Signal(() => sdpObserver.OnSetFailure("SessionDescription is invalid: no v= line or no media section"));
                return;
            }
            lock (sync)
                RemoteDescription = sdp;
            Signal(() =>
            {
                sdpObserver.OnSetSuccess();
                observer.OnSignalingChange(sdp.Type == SessionDescription.SdpType.Offer ? SignalingState.HaveRemoteOffer : SignalingState.Stable);
                var named = new Dictionary<string, MediaStream>();
                foreach (var section in Sections(sdp.Description))
                {
                    foreach (Match m in section.Lines.Select(l => Msid.Match(l)).Where(m => m.Success))
                    {
                        string streamId = m.Groups[1].Value, trackId = m.Groups[2].Value;
                        if (!named.TryGetValue(streamId, out var stream))
                            named[streamId] = stream = new MediaStream(streamId);
                        if (section.Kind == "audio" && !stream.AudioTracks.Any(t => t.Id() == trackId))
                            stream.AudioTracks.Add(new AudioTrack(trackId));
                        else if (section.Kind == "video" && !stream.VideoTracks.Any(t => t.Id() == trackId))
                            stream.VideoTracks.Add(new VideoTrack(trackId));
                    }
                }
                List<MediaStream> added, removed;
                lock (sync)
                {
                    added = named.Where(n => !remoteStreams.ContainsKey(n.Key)).Select(n => n.Value).ToList();
                    removed = remoteStreams.Where(r => !named.ContainsKey(r.Key)).Select(r => r.Value).ToList();
                    foreach (var stream in added)
                        remoteStreams[stream.Id] = stream;
                    foreach (var stream in removed)
                        remoteStreams.Remove(stream.Id);
                }
                // Only OnRemoveStream and OnAddStream are called here. The real library also
                // reports each new remote track through OnAddTrack and OnTrack, which this code
                // never calls.
                foreach (var stream in removed)
                    observer.OnRemoveStream(stream);
                foreach (var stream in added)
                    observer.OnAddStream(stream);
            });
            Signal(ConnectWhenReady);
        }

        /// <summary>
        /// Connects as soon as both descriptions are set, with no candidate checks. The real ICE
        /// agent tests candidate pairs and can end in Failed or Disconnected, states this code
        /// never reaches.
        /// </summary>
        private void ConnectWhenReady()
        {
            lock (sync)
            {
                if (LocalDescription == null || RemoteDescription == null || iceState != IceConnectionState.New)
                    return;
                iceState = IceConnectionState.Connected;
            }
            observer.OnIceConnectionChange(IceConnectionState.Checking);
            observer.OnIceConnectionChange(IceConnectionState.Connected);
            observer.OnConnectionChange(PeerConnectionState.Connected);
        }

        /// <summary>
        /// The candidate is only stored, and true is always returned. The real call hands it to ICE
        /// and returns false when it cannot be applied, for example before a remote description is
        /// set.
        /// </summary>
        public bool AddIceCandidate(IceCandidate candidate)
        {
            lock (sync)
                remoteCandidates.Add(candidate);
            return true;
        }

        /// <summary>
        /// Stats made from the tracks: an outbound RTP entry a local track, an inbound one a remote
        /// track.
        /// </summary>
        public void GetStats(IRTCStatsCollectorCallback callback)
        {
            // Entries hold only kind, track id and, for outbound tracks, the enabled flag. There
            // are no packet, byte or timing counters, and no transport or candidate-pair entries
            // as in real reports.
            var map = new Dictionary<string, RTCStats>();
            foreach (var sender in Senders)
            {
                var track = sender.Track();
                string id = "RTCOutboundRTP" + (track.Kind() == "video" ? "Video" : "Audio") + "Stream_" + track.Id();
                map[id] = new RTCStats("outbound-rtp", id, new Dictionary<string, object> { { "kind", track.Kind() }, { "trackIdentifier", track.Id() }, { "enabled", track.Enabled() } });
            }
            List<MediaStream> streams;
            lock (sync)
                streams = remoteStreams.Values.ToList();
            foreach (var track in streams.SelectMany(s => s.AudioTracks.Cast<MediaStreamTrack>().Concat(s.VideoTracks)))
            {
                string id = "RTCInboundRTP" + (track.Kind() == "video" ? "Video" : "Audio") + "Stream_" + track.Id();
                map[id] = new RTCStats("inbound-rtp", id, new Dictionary<string, object> { { "kind", track.Kind() }, { "trackIdentifier", track.Id() } });
            }
            Signal(() => callback.OnStatsDelivered(new RTCStatsReport(map)));
        }

        /// <summary>
        /// Blocks until the callbacks already queued have run, then reports the closed states on
        /// the calling thread, before it returns.
        /// </summary>
        public void Close()
        {
            bool wasOpen;
            Task pending;
            lock (sync)
            {
                wasOpen = iceState != IceConnectionState.Closed;
                iceState = IceConnectionState.Closed;
                pending = signalling;
            }
            pending.Wait();
            if (wasOpen)
            {
                observer.OnIceConnectionChange(IceConnectionState.Closed);
                observer.OnConnectionChange(PeerConnectionState.Closed);
                observer.OnSignalingChange(SignalingState.Closed);
            }
        }
    }
}
