/*
 * Wraps a single lazily built WebRTC peer connection for an Android activity and lays the remote
 * media out in two grids. The constructor prepares the factory, the camera capture and the local
 * audio and video tracks. The connection itself is built on first access of `_connection`, as on
 * an offer, answer, candidate or stats call, and it gets the local tracks at that point. Remote
 * streams arrive through OnAddStream, which builds a renderer tile and files it in
 * `_newVideoParts` by track id. Conference-bridge data (SetSdpParts, SetConfBridge,
 * ApplyConfBridge) then matches tiles to channels, moving them into `_videoParts` by channel id,
 * or creates audio-only tiles in `_audioParts`. View work is posted to the activity's UI thread,
 * while the dictionaries are touched from observer callbacks, pool threads and UI callbacks alike;
 * losing the ICE connection clears all of it and disposes the connection, so the next use builds a
 * fresh one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Android.App;
using Android.Content;
using AudioPart = TallaLio.Android.AudioPart;
using AudioTrack = Xam.WebRtc.Android.AudioTrack;
using MediaStream = Xam.WebRtc.Android.MediaStream;
using SurfaceViewRenderer = Xam.WebRtc.Android.SurfaceViewRenderer;
using VideoPart = TallaLio.Android.VideoPart;
using Xam.WebRtc.Android;
using Android.Views;
using Android.Widget;
using PelteRo.Common.SIP.ConfBridge;

namespace TallaLio.Android
{
    /// <summary>
    /// Derives from Java.Lang.Object so the instance can be passed to the Java-bound WebRTC
    /// library, which it is in SetupPeerConnection, where `this` becomes the observer that receives
    /// every PeerConnection callback below.
    /// </summary>
    public class WebRtcClient : Java.Lang.Object, PeerConnection.IObserver, DataChannel.IObserver
    {

        // Main arg
        private WebviewActivity _webviewActivity;

        /// <summary>
        /// Main grid for full-size remote tiles; in screen-share mode it holds only the shared
        /// tile, while the other tiles move to `_remoteMiniView`.
        /// </summary>
        private readonly RemoteVideoGridLayout _remoteVideoView;
        /// <summary>
        /// Side grid that takes the tiles pushed out of the main grid during screen share, plus
        /// every audio-only tile built in ApplyConfBridge.
        /// </summary>
        private readonly RemoteMiniGridLayout _remoteMiniView;
        /// <summary>
        /// Local camera preview; the constructor initialises it with the shared EGL context and
        /// attaches `_localVideoTrack` to it as a sink.
        /// </summary>
        private readonly SurfaceViewRenderer _localView;

        // Our video and audio
        private IEglBase _eglBase;
        /// <summary>
        /// Built once in the constructor and kept for the life of the client, so
        /// SetupPeerConnection can build a new connection from it after each Disconnect without
        /// setting up codecs again.
        /// </summary>
        private PeerConnectionFactory _peerConnectionFactory;

        /// <summary>
        /// Sent to the remote side and shown locally; ToggleMuteCamera and CameraIsEnabled find its
        /// sender by comparing track ids with this track's id.
        /// </summary>
        private VideoTrack _localVideoTrack;
        private VideoTrack _localVideoTrack2;
        private AudioTrack _localAudioTrack;

        /// <summary>
        /// Created for the chosen camera in the constructor, then driven by StartCapture,
        /// StopCapture and SwitchCamera.
        /// </summary>
        private ICameraVideoCapturer _cameraVideoCapturer;

        /// <summary>
        /// Taken from the device picked in the constructor; SwitchCamera passes its inverse to
        /// CameraSwitchHandler as the facing to switch to.
        /// </summary>
        public bool cameraIsFrontCamera;
        /// <summary>
        /// Blocks a second SwitchCamera while one is running; in this class only SwitchCamera sets
        /// it and only the ICE teardown in OnIceConnectionChange clears it.
        /// </summary>
        public bool isSwitichingCamera;

        // Peerconnection and (remote) cam we are receiving
        private readonly List<PeerConnection.IceServer> _iceServers;
        private IList<MediaStream> _remoteStreamsWithVideo;

        // The peerconnection is a singleton, every confbridge has to share it
        private PeerConnection _connection
        {
            // Double-checked locking: the outer check skips the lock once a connection exists, and
            // the inner check stops two threads that both saw null from each building one.
            // Disconnect nulls the field under the same lock, so the next read after it builds a
            // new connection with the local tracks added again.
            get
            {
                if (_peerConnection == null)
                {
                    lock (_connectionLock)
                    {
                        if (_peerConnection == null)
                        {
                            _peerConnection = SetupPeerConnection();
                        }
                    }
                }
                return _peerConnection;
            }
        }
        /// <summary>
        /// Null before first use and after Disconnect. CameraIsEnabled, ToggleMuteCamera and
        /// GetStats test this field rather than `_connection`, so that merely asking about state
        /// doesn't create a connection.
        /// </summary>
        private PeerConnection _peerConnection = null;
        private readonly object _connectionLock = new object();
        /// <summary>
        /// Set on the first Connected or Completed ICE state and cleared on the first state after
        /// that; it makes the teardown run once per connection and keeps the sender logging loop
        /// alive.
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Reset to New whenever a connection is built and updated by OnIceGatheringChange;
        /// ReceiveOffer reads it to decide whether the answer can be sent right away.
        /// </summary>
        private PeerConnection.IceGatheringState _currentIceGatheringState;

        // Confbridge used for multiple video/audio
        private Wx3ConfBridgeInfo _confBridge;
        /// <summary>
        /// Bridge sdp parts, kept free of Equals-duplicates by SetSdpParts; they are the only link
        /// from a track id to its channel id, used by GetChannelIdByTrackId, CleanupChannelParts
        /// and ToggleScreenShare.
        /// </summary>
        private IList<Wx3ConfBridgeSdpPart> _sdpParts;
        /// <summary>
        /// Remote video tiles created by OnAddStream and not yet matched to a bridge channel, keyed
        /// by track id.
        /// </summary>
        private IDictionary<string, VideoPart> _newVideoParts;
        /// <summary>
        /// Video tiles matched to a bridge channel, keyed by channel id; lookups by track id have
        /// to scan the values.
        /// </summary>
        private IDictionary<string, VideoPart> _videoParts;
        /// <summary>
        /// Audio-only tiles for bridge channels that carry no video track, keyed by channel id.
        /// </summary>
        private IDictionary<string, AudioPart> _audioParts;


        /// <summary>
        /// The order matters: the library has to be initialised before the EGL context and factory
        /// exist, the factory before any source or track, and the preview must be initialised
        /// before the local track is attached to it.
        /// </summary>
        public WebRtcClient(WebviewActivity wa, WebRtcSurfaceView webRtcVideoView)
        {
            _webviewActivity = wa;

            _remoteVideoView = webRtcVideoView.remoteVideoView;
            _remoteMiniView = webRtcVideoView.remoteMiniView;
            _localView = webRtcVideoView.localView;
            _newVideoParts = new Dictionary<string, VideoPart>();
            _videoParts = new Dictionary<string, VideoPart>();
            _audioParts = new Dictionary<string, AudioPart>();
            _sdpParts = new List<Wx3ConfBridgeSdpPart>();
            _iceServers = new List<PeerConnection.IceServer>();

            // Process-wide library set-up, given the activity as its Android context; it has to
            // come before any factory is built.
            PeerConnectionFactory.Initialize(PeerConnectionFactory.InitializationOptions
            .InvokeBuilder(_webviewActivity)
            .CreateInitializationOptions());
            // One EGL context shared by the codec factories, the local preview and every remote
            // renderer set up in InitView, so decoded and captured frames can be drawn without
            // leaving the GPU.
            _eglBase = Xam.WebRtc.Android.EglBase.Create();
            
            // We create this already so we only have to create it on receipt of sdp
            _peerConnectionFactory = PeerConnectionFactory.InvokeBuilder()
                .SetVideoDecoderFactory(new DefaultVideoDecoderFactory(_eglBase.EglBaseContext))
                .SetVideoEncoderFactory(new DefaultVideoEncoderFactory(_eglBase.EglBaseContext, true, true))
                .SetOptions(new PeerConnectionFactory.Options())
                .CreatePeerConnectionFactory();

            // Mirroring is set for the local preview only; InitView turns it off for remote tiles.
            // ScaleAspectFit shows the whole camera frame inside the view.
            _localView.SetMirror(true);
            _localView.SetEnableHardwareScaler(true);
            _localView.SetScalingType(RendererCommon.ScalingType.ScaleAspectFit);
            _localView.Init(_eglBase.EglBaseContext, null);

            // Picks the first back-facing camera on an emulator and the first front-facing one on
            // a real device. First throws when no camera of that facing exists, and nothing here
            // catches it, so the constructor then fails.
            var cameraEnum = new Camera2Enumerator(_webviewActivity);
            var devices = cameraEnum.GetDeviceNames();
            string deviceName;
            if(Xamarin.Essentials.DeviceInfo.DeviceType == Xamarin.Essentials.DeviceType.Virtual)
            {
                deviceName = devices.First(dn => cameraEnum.IsBackFacing(dn));
            } else
            {
                deviceName = devices.First(dn => cameraEnum.IsFrontFacing(dn));
            }
            
            // Taken from the device actually picked, so on an emulator this starts false and
            // SwitchCamera asks for the front camera.
            cameraIsFrontCamera = cameraEnum.IsFrontFacing(deviceName);
            // No camera event handler is passed, so camera open and close events are not observed
            // here.
            _cameraVideoCapturer = cameraEnum.CreateCapturer(deviceName, null);

            // The false argument marks the source as camera video rather than a screencast.
            var videoSource = _peerConnectionFactory.CreateVideoSource(false);
            // The helper's thread is named after the current thread, and captured frames reach the
            // video source through its CapturerObserver.
            var surfaceTextureHelper = SurfaceTextureHelper.Create(Java.Lang.Thread.CurrentThread().Name, _eglBase.EglBaseContext);
            _cameraVideoCapturer.Initialize(
                        surfaceTextureHelper,
                        _webviewActivity,
                        videoSource.CapturerObserver);

            // Track ids such as "video0" and "audio0" are what the sender loops compare against to
            // find the local camera and microphone senders.
            _localVideoTrack = _peerConnectionFactory.CreateVideoTrack("video0", videoSource);
            _localVideoTrack2 = _peerConnectionFactory.CreateVideoTrack("video2", videoSource);
            // Only `_localVideoTrack` feeds the preview; capture itself does not start until
            // StartCapture is called.
            _localVideoTrack.AddSink(_localView);

            // Empty constraints leave the audio source at the library's defaults.
            AudioSource audioSource = _peerConnectionFactory.CreateAudioSource(new MediaConstraints());
            _localAudioTrack = _peerConnectionFactory.CreateAudioTrack("audio0", audioSource);
        }

        /// <summary>
        /// Finds the bridge channel with the given id, then the matched tile whose track id equals
        /// that channel's track_id, and shows or hides its muted-video overlay on the UI thread.
        /// Nothing happens when there is no bridge, no such channel or no tile for it.
        /// </summary>
        public void SetVideoMutedState(bool mutedState, string channelId)
        {
            try
            {
                if (_confBridge != null)
                {
                    foreach (var channel in _confBridge.channels)
                    {
                        if(channel.id == channelId)
                        {
                            // We need to find the videoPart with the right trackId
                            var part = _videoParts.Where(a => a.Value.trackId == channel.track_id).FirstOrDefault().Value;
                            // With no matching tile, FirstOrDefault yields a default pair whose
                            // Value is null, which this check catches.
                            if (part == null) break;
                            WebviewActivity.GetInstance().RunOnUiThread(() =>
                            {
                                part.videoMutedOverlay.Visibility = mutedState ? ViewStates.Visible : ViewStates.Gone;
                            });
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in SetVideoMutedState: " + ex);
            }
        }

        /// <summary>
        /// Own channel is the one whose name contains the SIP account user. Single throws both when
        /// no channel matches and when several do; either way the exception is logged and null is
        /// returned.
        /// </summary>
        public Wx3Channel GetMyConfbridgeChannel()
        {
            try
            {
                if (_confBridge != null && _confBridge.channels != null)
                {
                    return _confBridge.channels.Single(chan => chan.name.Contains(_webviewActivity.sipClientHandler.sipAccountUser));
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in GetMyConfbridgeChannel: " + ex);
            }
            return null; // Return null if no valid channel is found
        }

        /// <summary>
        /// Guards the three fields below, which SetScreenShareState writes and ToggleScreenShare
        /// reads on the UI thread.
        /// </summary>
        private readonly object screenShareLock = new object();
        private bool screenShare;
        /// <summary>
        /// Empty string, as passed on teardown and stream removal, means no specific channel;
        /// ToggleScreenShare then falls back to the before-join case.
        /// </summary>
        private string screenShareIncomingChannelId;
        /// <summary>
        /// Chooses where ToggleScreenShare looks for the shared tile: true means the channel's
        /// matched tile in `_videoParts`, false means a separate new track in `_newVideoParts`.
        /// </summary>
        private bool screenShareIncomingShareInitialTrack;

        /// <summary>
        /// Stores the new state under the lock and then calls ToggleScreenShare outside it, which
        /// takes the lock again on the UI thread. Turning share on while it is already on first
        /// resets the tiles to their normal places; that reset is posted to the UI thread ahead of
        /// the toggle, so it runs first.
        /// </summary>
        public void SetScreenShareState(bool screenShare, string channelId, bool screenShareInitialTrack)
        {
            try
            {
                lock (screenShareLock)
                {
                    System.Console.WriteLine("WEBRTC_SCREENSHARE Enter SetScreenShareState");
                    if (screenShare && this.screenShare) // reset audio and videoposition
                    {
                        ResetAudioAndVideoPartsPositions();
                    }

                    this.screenShare = screenShare;
                    screenShareIncomingChannelId = channelId;
                    screenShareIncomingShareInitialTrack = screenShareInitialTrack;

                    if (_videoParts.TryGetValue(channelId, out var part))
                    {
                        var screenShareStream = part.screenShareStream;
                    }
                }
                ToggleScreenShare();
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in SetScreenShareState: " + ex);
            }
        }

        /// <summary>
        /// Runs on the UI thread under the screen-share lock, in one of three ways. With share on
        /// and a channel id, it finds the shared tile and moves every other matched tile to the
        /// mini grid. With share on, no channel id and more than one new tile, it treats the last
        /// new tile as the share. With share off, it restores the normal layout; after any of them
        /// both grids recompute their layout.
        /// </summary>
        public void ToggleScreenShare()
        {
            _webviewActivity.RunOnUiThread(() =>
            {
                try
                {
                    lock (screenShareLock)
                    {
                        // Toggle screen share mode
                        if (screenShare)
                        {
                            if (!string.IsNullOrEmpty(screenShareIncomingChannelId))
                            {
                                VideoPart screenSharePart = null;
                                // Finds the sdp part for the shared channel and the wanted
                                // initial-track flag; when none exists the track id is null, and
                                // only the grid recomputation below runs.
                                var screenShareTrackId = _sdpParts.Where((Wx3ConfBridgeSdpPart part) => part.channel_id == screenShareIncomingChannelId && part.is_initial_track == screenShareIncomingShareInitialTrack)?.FirstOrDefault()?.track_id;
                                if(!string.IsNullOrEmpty(screenShareTrackId))
                                {
                                    if (screenShareIncomingShareInitialTrack)
                                    {
                                        _videoParts.TryGetValue(screenShareIncomingChannelId,out screenSharePart);
                                    } else
                                    {
                                        _newVideoParts.TryGetValue(screenShareTrackId,out screenSharePart);
                                    }


                                    // This return leaves the UI callback, so the SetGrid calls at
                                    // the end are skipped too.
                                    if (screenSharePart == null) return;
                                    foreach (KeyValuePair<string, VideoPart> part in _videoParts)
                                    {
                                        // Don't remove the screenshare
                                        if (part.Value.trackId == screenShareTrackId)
                                        {
                                            continue;
                                        }
                                        // Remove from RelativeLayout
                                        _remoteVideoView.RemoveView(part.Value.videoPartContainer);
                                        // Add to GridLayout
                                        if (part.Value.videoPartContainer.Parent == null)
                                        {
                                            _remoteMiniView.AddRemoteView(part.Value.videoPartContainer);
                                        }

                                        // Change the textview, this is workaround to render the textview properly on top
                                        part.Value.textView.Text = part.Value.textView.Text + " ";
                                        // Strips the space added just above, so the label text
                                        // ends up unchanged and only the two updates remain.
                                        part.Value.textView.Text = part.Value.textView.Text.Substring(0, part.Value.textView.Text.Length - 1);

                                    }

                                    // An initial-track share is the channel's own tile, which the
                                    // loop skipped and left in the main grid; a separate share
                                    // track lives in `_newVideoParts`, so it has to be added here.
                                    if (!screenShareIncomingShareInitialTrack)
                                    {
                                        screenSharePart.mainStreamRenderer.SetScalingType(RendererCommon.ScalingType.ScaleAspectFit);
                                        _remoteVideoView.AddView(screenSharePart.videoPartContainer);
                                    }
                                   
                                }
                               
                            }
                            else if (_newVideoParts.Count > 1)
                            {
                                // Before a bridge exists the share is taken to be the last entry
                                // in the dictionary's enumeration order; the Count check above
                                // guarantees Last has something to return.
                                var screenSharePart = _newVideoParts?.Last().Value;
                                if (screenSharePart == null) return;
                                // Move the other VideoParts to the right
                                foreach (KeyValuePair<string, VideoPart> part in _newVideoParts)
                                {
                                    // Don't remove the screenshare
                                    if (part.Value.trackId == screenSharePart.trackId)
                                    {
                                        continue;
                                    }
                                    // Remove from RelativeLayout
                                    _remoteVideoView.RemoveView(part.Value.videoPartContainer);

                                    // Add to GridLayout
                                    if (part.Value.videoPartContainer.Parent == null)
                                    {
                                        _remoteMiniView.AddRemoteView(part.Value.videoPartContainer);
                                    }
                                }

                                screenSharePart.mainStreamRenderer.SetScalingType(RendererCommon.ScalingType.ScaleAspectFit);
                                _remoteVideoView.AddView(screenSharePart.videoPartContainer);
                            }
                        }
                        else
                        {
                            ResetAudioAndVideoPartsPositions();
                        }

                        // Both grids recompute their layout after whichever branch ran, since
                        // tiles may have moved between them.
                        _remoteVideoView.SetGrid();
                        _remoteMiniView.SetGrid();
                    }
                }
                catch (Exception ex)
                {
                    Logging.Error("Exception in SetScreenShareState: " + ex);
                }
            });
        }
        /// <summary>
        /// Restores the normal layout on the UI thread and leaves grid recomputation to the caller.
        /// With no bridge, no matched tiles and at least one new tile, both grids are emptied and
        /// only the first new tile is shown. Otherwise the main grid is emptied and every matched
        /// tile is put back into it; audio tiles stay in the mini grid, and unmatched new tiles are
        /// not re-added.
        /// </summary>
        public void ResetAudioAndVideoPartsPositions()
        {
            _webviewActivity.RunOnUiThread(() =>
            {
                // Before we have successfully joined a meeting we only want to render the new VideoParts for the best experience
                if (_videoParts.Count == 0 && _confBridge == null && _newVideoParts.Count > 0)
                {
                    _remoteVideoView.RemoveAllViews();
                    _remoteMiniView.RemoveAllViews();
                    var part = _newVideoParts.First().Value;
                    if (part != null && part.videoPartContainer.Parent == null)
                    {
                        _remoteVideoView.AddRemoteView(part.videoPartContainer);
                    }
                    return;
                }

                // Remove all views in order to reset everything
                _remoteVideoView.RemoveAllViews();

                // Add all the video parts back to RelativeLayout in the right order
                foreach (KeyValuePair<string, VideoPart> part in _videoParts)
                {
                    // Removing views from MiniView so it doesn't try to adding it twice
                    _remoteMiniView.RemoveView(part.Value.videoPartContainer);
                    // Add all views back to RelativeLayout
                    if (part.Value.videoPartContainer.Parent == null)
                    {
                        _remoteVideoView.AddRemoteView(part.Value.videoPartContainer);
                    }
                }
            });
        }
        /// <summary>
        /// Merges incoming parts into `_sdpParts`, skipping any that Equals a stored part. Since
        /// parts are added while looping, repeats within one call are skipped too: stored [A] plus
        /// incoming [A, B, B] leaves [A, B].
        /// </summary>
        public void SetSdpParts(IList<Wx3ConfBridgeSdpPart> sdpParts)
        {
            try
            {
                foreach (Wx3ConfBridgeSdpPart sdpPart in sdpParts)
                {
                    bool add = true;
                    foreach (Wx3ConfBridgeSdpPart storedPart in _sdpParts)
                    {
                        if (sdpPart.Equals(storedPart))
                        {
                            add = false;
                            break;
                        }
                    }
                    if (add)
                    {
                        _sdpParts.Add(sdpPart);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in SetSdpParts " + ex);
            }
            return;
        }

        /// <summary>
        /// Drops the unmatched new tiles whose track belongs to the channel, then the channel's sdp
        /// parts. The order is required: the sdp parts are the only link from the channel to its
        /// track ids, so they have to be read before RemoveSdpPartsWithChannelId removes them.
        /// Views are neither removed nor destroyed here.
        /// </summary>
        public void CleanupChannelParts(string channelId)
        {
            try
            {
                if ((_sdpParts != null) && _sdpParts.Count > 0)
                {
                    foreach (Wx3ConfBridgeSdpPart sdpPart in _sdpParts)
                    {
                        if (sdpPart.channel_id == channelId)
                        {
                            if (_newVideoParts.ContainsKey(sdpPart.track_id))
                                _newVideoParts.Remove(sdpPart.track_id);
                        }
                    }

                    RemoveSdpPartsWithChannelId(channelId);
                }

            }
            catch (Exception ex)
            {
                Logging.Error("Exception in CleanupChannelParts: " + ex);
            }
            return;
        }

        public void RemoveSdpPartsWithChannelId(string channelId)
        {
            try
            {
                if (_sdpParts == null || _sdpParts.Count == 0)
                {
                    return;
                }
                // Walking backwards keeps RemoveAt from shifting entries that are still to be
                // checked: for [c1, c2, c1] and channel c1, index 2 then index 0 go, leaving [c2].
                for (int i = _sdpParts.Count - 1; i >= 0; i--)
                {
                    if (_sdpParts[i].channel_id == channelId)
                    {
                        _sdpParts.RemoveAt(i);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in RemoveSdpPartsWithChannelId " + ex);
            }
            return;
        }

        /// <summary>
        /// Takes a new bridge snapshot, which may also be null. A channel count higher than the
        /// previous snapshot while the camera is off leads to a delayed video-muted message for our
        /// channel. The first non-null snapshot also removes tiles the sdp parts don't know and
        /// tells the bridge about a microphone muted beforehand. Every call ends with a full
        /// ApplyConfBridge pass, which returns at once when the stored bridge is null.
        /// </summary>
        public void SetConfBridge(Wx3ConfBridgeInfo confBridge)
        {
            Console.WriteLine("WEBRTC_DEBUG Enter SetConfBridge");
            Console.WriteLine("WEBRTC_DEBUG CurrentThread: " + Java.Lang.Thread.CurrentThread().Name);
            try
            {
                // This is the call back that informs you too late you are in a meeting.
                if (_confBridge != null && confBridge != null && confBridge.channels.Count > _confBridge.channels.Count && !CameraIsEnabled())
                {
                    Wx3Channel myChannel = GetMyConfbridgeChannel();
                    if (myChannel != null)
                    {
                        // if confbridge is connected, mute camera again if necessary
                        ThreadPool.QueueUserWorkItem((object o) =>
                        {
                            // CameraIsEnabled is checked again when the message is sent, after the
                            // wait, so the message carries the camera state at that moment rather
                            // than at the time of the call.
                            Thread.Sleep(1000);
                            _webviewActivity.RunOnUiThread(() =>
                            {
                                var jsSIPjsinterface = _webviewActivity.jsSIPjsinterface;
                                jsSIPjsinterface.SendVideoMutedMessage(!CameraIsEnabled(), myChannel.id);
                            });
                        });
                    }
                }

                    if (_confBridge == null && confBridge != null)
                    {
                        _confBridge = confBridge;
                        // Runs after `_confBridge` is set, using the sdp parts received so far to
                        // decide which existing tiles belong to the meeting.
                        CleanupPartsForConfBridge();
                        // A microphone turned off before joining is sent to the bridge as a mute,
                        // so the bridge's state for our channel matches the local track.
                        if (!_localAudioTrack.Enabled())
                        {
                            WebviewActivity.GetInstance().RunOnUiThread(() =>
                            {
                                SendConfBridgeMute(true);
                            });
                        }
                    }
                    else
                    {
                        _confBridge = confBridge;
                    }
                    ApplyConfBridge(null);
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in SetConfBridge: " + ex);
            }
        }

        /// <summary>
        /// Collects every new or matched tile whose track id appears in no sdp part. Each one is
        /// taken out of whichever grid holds it on the UI thread, and then dropped from its
        /// dictionary on a pool thread. The tiles are not destroyed here.
        /// </summary>
        private void CleanupPartsForConfBridge()
        {
            Console.WriteLine("CleanupParts start");
            var removeParts = new List<KeyValuePair<string, VideoPart>>();
            foreach (var entry in _newVideoParts)
            {
                // The sdp list is copied before filtering; a count of zero means no sdp part
                // carries this tile's track id.
                if (_sdpParts.ToList().Where((part) => part.track_id == entry.Value.trackId).ToList().Count == 0)
                {
                    removeParts.Add(entry);
                }
            }
            foreach (var entry in _videoParts)
            {
                if (_sdpParts.ToList().Where((part) => part.track_id == entry.Value.trackId).ToList().Count == 0)
                {
                    removeParts.Add(entry);
                }
            }
            foreach (var part in removeParts)
            {
                // Each foreach pass gets its own `part` variable in C#, so every queued callback
                // removes the tile it was created for.
                _webviewActivity.RunOnUiThread(() =>
                {
                    if (part.Value.videoPartContainer.Parent is RemoteVideoGridLayout)
                    {
                        _remoteVideoView.RemoveRemoteView(part.Value.videoPartContainer);
                    } else if (part.Value.videoPartContainer.Parent is RemoteMiniGridLayout) {
                        _remoteMiniView.RemoveRemoteView(part.Value.videoPartContainer);
                    }
                    ThreadPool.QueueUserWorkItem((object o) =>
                    {
                        if (_newVideoParts.ContainsKey(part.Value.trackId))
                        {
                            _newVideoParts.Remove(part.Value.trackId);
                        }
                        else
                        {
                            // Removes by key and value together, through the dictionary's
                            // collection interface, since a tile held in `_videoParts` is keyed by
                            // channel id rather than track id.
                            _videoParts.Remove(part);
                        }
                    });
                });


            }
        }

        // Happens both when the webrtc stream receives video, when the websocket receives a message 
        // And when the mqtt receives a message
        public void ApplyConfBridge(VideoPart specificPart)
        {
            // With no tile given, every channel is processed: our own channel syncs the
            // microphone, channels without a track get audio tiles and channels with a track get
            // their video tiles matched and labelled. With a tile given, only the channel carrying
            // that tile's track is handled. Either way, audio tiles for vanished channels are then
            // dropped and both grids recompute.
            try
            {
                Console.WriteLine("WEBRTC_DEBUG Enter ApplyConfBridge, specificPart = " + (specificPart == null ? "NULL" : "NOT NULL"));
                Console.WriteLine("WEBRTC_DEBUG CurrentThread: " + Java.Lang.Thread.CurrentThread().Name);

                if (_confBridge == null)
                {
                    return;
                }
                var channels = _confBridge.channels;
                // We want to match audio and video parts with the channel
                if (specificPart == null)
                {
                    foreach (Wx3Channel channel in channels)
                    {
                        // Only the local track is flipped, with no mute command sent back, so the
                        // bridge's own report isn't echoed to it. For example, a channel muted
                        // while the microphone is enabled makes the first test true and the track
                        // is disabled.
                        if (channel.name.Contains(_webviewActivity.sipClientHandler.sipAccountUser))
                        {
                            // Mute my own audiotrack
                            if ((MicrophoneIsEnabled() && channel.muted) || (!MicrophoneIsEnabled() && !channel.muted))
                            {
                                ToggleMicrophoneTrackOnly();
                            }
                        }
                        else if (string.IsNullOrEmpty(channel.track_id) && string.IsNullOrEmpty(_confBridge.bridge.video_source_id))
                        {
                            // Cam is disabled in channel, adding audio only part for the channel
                            if (!_audioParts.ContainsKey(channel.id))
                            {
                                // Only channels without a track, and only when the bridge has no
                                // video_source_id, get an audio tile, and only once per channel
                                // id. The views are built here but attached to the mini grid on
                                // the UI thread, so audioPartContainer stays null until that
                                // callback runs.
                                Console.WriteLine("WebRTC New Audio Part");
                                TextView txtView = new TextView(Application.Context);
                                RelativeLayout border = new RelativeLayout(Application.Context);
                                ImageView micMutedImg = new ImageView(Application.Context);

                                AudioPart audioPart = new AudioPart(channel.id, txtView, border, micMutedImg);
                                _audioParts.Add(channel.id, audioPart);

                                WebviewActivity.GetInstance().RunOnUiThread(() =>
                                {
                                    txtView.Text = channel.caller.number;
                                    RelativeLayout audioPartContainer = _remoteMiniView.AddRemoteView(txtView, border, micMutedImg);
                                    audioPart.audioPartContainer = audioPartContainer;
                                });
                            }

                            // Runs for new and existing audio tiles alike, so the mute state is
                            // refreshed from channel.muted on every pass.
                            _audioParts.TryGetValue(channel.id, out var part);

                            if (part != null)
                            {
                                part.SetMicMuted(channel.muted);
                            }
                        }
                        else if (!string.IsNullOrEmpty(channel.track_id))
                        {

                            // `_videoParts` is keyed by channel id, so the tile for a track is
                            // found by scanning the values.
                            var part = _videoParts.Where(a => a.Value.trackId == channel.track_id).FirstOrDefault().Value;

                            // Move Video Part from _newVideoParts to _videoParts
                            if (part == null && _newVideoParts.TryGetValue(channel.track_id, out var newVideoPart))
                            {
                                Console.WriteLine("WEBRTC_DEBUG ApplyConfBridge Found New Part, adding to _videoParts");
                                // The tile is re-keyed from track id to channel id; if the channel
                                // id is already present, Add throws and the outer catch ends the
                                // whole pass.
                                _videoParts.Add(channel.id, newVideoPart);
                                part = newVideoPart;
                                if (_newVideoParts.Remove(channel.track_id))
                                {
                                    Console.WriteLine("Did remove from newVideoParts");
                                }
                            }

                            if (part != null)
                            {
                                // Using UI thread because we set some UI components
                                WebviewActivity.GetInstance().RunOnUiThread(() =>
                                {
                                    // The label prefers the caller name with " *** " turned into "
                                    // - ", so "A *** B" shows as "A - B"; otherwise the number is
                                    // used, and with neither the label keeps its old text.
                                    if (!string.IsNullOrEmpty(channel.caller.name))
                                    {
                                        part.textView.Text = channel.caller.name.Replace(" *** ", " - ");
                                    }
                                    else if (!string.IsNullOrEmpty(channel.caller.number))
                                    {
                                        part.textView.Text = channel.caller.number;
                                    }

                                    part.SetMicMuted(channel.muted);
                                    // Only a tile with no parent is added, so a tile moved to the
                                    // mini grid for screen share stays there.
                                    if (part.videoPartContainer.Parent == null)
                                    {
                                        Console.WriteLine("WEBRTC_DEBUG ApplyConfBridge Adding videoPart to remoteView");
                                        _remoteVideoView.AddRemoteView(part.videoPartContainer);
                                    }
                                });
                            }
                        }
                    }
                } else
                {

                    // Handles only the first channel whose track id matches the given tile. The
                    // tile moves into `_videoParts` only while it is still listed as new; an
                    // already matched tile just gets its label and mute state refreshed.
                    foreach (Wx3Channel channel in channels)
                    {
                        // If track_id exists in the same channel, we just set that part
                        if (!string.IsNullOrEmpty(channel.track_id) && specificPart.trackId == channel.track_id)
                        {
                            if (_newVideoParts.TryGetValue(channel.track_id, out var newVideoPart))
                            {
                                Console.WriteLine("WEBRTC_DEBUG ApplyConfBridge Found New Part, adding to _videoParts 222");
                                // Keyed by channel id, the same as in the full pass, so later
                                // track-id lookups still find it.
                                _videoParts.Add(channel.id, specificPart);
                                if (_newVideoParts.Remove(specificPart.trackId))
                                {
                                    Console.WriteLine("Did remove from newVideoParts");
                                }
                            } 

                            WebviewActivity.GetInstance().RunOnUiThread(() =>
                            {
                                if (!string.IsNullOrEmpty(channel.caller.name))
                                {
                                    specificPart.textView.Text = channel.caller.name.Replace(" *** ", " - ");
                                }
                                else if (!string.IsNullOrEmpty(channel.caller.number))
                                {
                                    specificPart.textView.Text = channel.caller.number;
                                }

                                specificPart.SetMicMuted(channel.muted);
                                if (specificPart.videoPartContainer.Parent == null)
                                {
                                    Console.WriteLine("WEBRTC_DEBUG ApplyConfBridge Adding videoPart to remoteView 222");
                                    _remoteVideoView.AddRemoteView(specificPart.videoPartContainer);
                                }
                            });
                            break;
                        }
                    }
                }


                // Remove audioparts from minivideoview that don't exist in channels
                List<string> channelIds = new List<string>();
                // Audio tiles are kept only for channel ids still in the snapshot. Stale ones are
                // gathered into a separate list first, so the UI callbacks that remove them never
                // change `_audioParts` while it is being enumerated.
                foreach(Wx3Channel channel in channels)
                {
                    channelIds.Add(channel.id);
                }

                List<AudioPart> oldAudioParts = new List<AudioPart>();
                foreach (KeyValuePair<string, AudioPart> part in _audioParts)
                {
                    if (!channelIds.Contains(part.Value.id))
                    {
                        oldAudioParts.Add(part.Value);
                    }
                }

                if (oldAudioParts.Count > 0)
                {
                    foreach (AudioPart aPart in oldAudioParts)
                    {
                        WebviewActivity.GetInstance().RunOnUiThread(() =>
                        {
                            // Remove directly from the MiniView container
                            _remoteMiniView.RemoveRemoteView(aPart.audioPartContainer);
                            _audioParts.Remove(aPart.id);
                        });
                    }

                    WebviewActivity.GetInstance().RunOnUiThread(() =>
                    {
                        _remoteVideoView.SetGrid();
                    });
                }

                // Runs after every pass, with or without a given tile, so both grids reflect tiles
                // that were added, moved or removed.
                WebviewActivity.GetInstance().RunOnUiThread(() =>
                {
                    _remoteVideoView.SetGrid();
                    _remoteMiniView.SetGrid();
                });


            }
            catch (Exception ex)
            {
                Logging.Error("Exception in ApplyConfBridge: " + ex);
            }
        }

        /// <summary>
        /// Keys are matched against video tile track ids first, then audio tile channel ids. "on"
        /// shows a tile's border or sets the highlight background, and any other value hides it or
        /// sets the idle background. Counting matches lets both loops stop once every entry is
        /// used: for {t1: "on", c2: "off"}, t1 counts 1, then c2 counts 2 and the audio loop
        /// breaks.
        /// </summary>
        public void ApplyConfBridgeTalking(IDictionary<string, string> talking)
        {
            try
            {
                if (talking.Count < 1) return;

                int talkingCount = talking.Count;
                int matched = 0;
                if (_videoParts != null)
                {
                    foreach (KeyValuePair<string, VideoPart> part in _videoParts)
                    {
                        // An absent key leaves propValue null, so tiles not named in the map keep
                        // their current look.
                        talking.TryGetValue(part.Value.trackId, out string propValue);
                        if(propValue != null)
                        {
                            if (propValue == "on")
                            {
                                WebviewActivity.GetInstance().RunOnUiThread(() =>
                                {
                                    part.Value.border.Visibility = ViewStates.Visible;
                                });
                            }
                            else
                            {
                                WebviewActivity.GetInstance().RunOnUiThread(() =>
                                {
                                    part.Value.border.Visibility = ViewStates.Gone;
                                });
                            }
                            matched++;
                            if (matched == talkingCount) break;
                        }
                    }
                }

                // Check audio parts
                if (_audioParts != null && matched < talkingCount)
                {
                    foreach (KeyValuePair<string, AudioPart> part in _audioParts)
                    {
                        talking.TryGetValue(part.Value.id, out string propValue);
                        if (propValue != null)
                        {
                            if (propValue == "on")
                            {
                                WebviewActivity.GetInstance().RunOnUiThread(() =>
                                {
                                    part.Value.audioPartContainer.SetBackgroundColor(new global::Android.Graphics.Color(0, 136, 238));
                                });
                            }
                            else
                            {
                                WebviewActivity.GetInstance().RunOnUiThread(() =>
                                {
                                    part.Value.audioPartContainer.SetBackgroundColor(new global::Android.Graphics.Color(30, 30, 30));
                                });
                            }
                            matched++;
                            if (matched == talkingCount) break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in ApplyConfBridgeTalking: " + ex);
            }
        }

        /// <summary>
        /// Returns the channel of the first sdp part carrying the track, or null when the list is
        /// empty or nothing matches; OnAddStream and OnRemoveStream rely on it to tie a track to
        /// its channel.
        /// </summary>
        public string GetChannelIdByTrackId(string trackId)
        {
            try
            {
                if (_sdpParts == null || _sdpParts.Count == 0)
                {
                    return null;
                }

                IEnumerable<Wx3ConfBridgeSdpPart> sdpPart = _sdpParts.Where((Wx3ConfBridgeSdpPart part) => part.track_id == trackId);
                if (sdpPart != null)
                {
                    return sdpPart.FirstOrDefault()?.channel_id;
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in GetChannelIdByTrackId: " + ex);
            }

            return null;
        }

        /// <summary>
        /// Entries are compared with video tile track ids, then with audio tile channel ids, and
        /// only when some remain unmatched with our own channel id. For ["own-id"], neither loop
        /// matches, so the count stays 0 of 1 and our microphone is synced to the given state.
        /// </summary>
        public void SetConfBridgeMutedChannels(IList<string> channels, bool muted)
        {
            try
            {
                if (channels.Count < 1) return;

                int chanCount = channels.Count;
                int matched = 0;

                if (_videoParts != null)
                {
                    foreach (KeyValuePair<string, VideoPart> part in _videoParts)
                    {
                        if (channels.Contains(part.Value.trackId))
                        {
                            // Unlike the audio branch below, this call is not wrapped in
                            // RunOnUiThread here.
                            part.Value.SetMicMuted(muted);

                            matched++;
                            if (matched == chanCount) break;
                        }
                    }
                }

                if (_audioParts != null && matched < chanCount)
                {
                    foreach (KeyValuePair<string, AudioPart> part in _audioParts)
                    {
                        if (channels.Contains(part.Value.id))
                        {
                            WebviewActivity.GetInstance().RunOnUiThread(() =>
                            {
                                part.Value.micMutedImage.Visibility = muted ? ViewStates.Visible : ViewStates.Gone;
                            });
                            matched++;
                            if (matched == chanCount) break;
                        }
                    }
                }

                if (matched < chanCount)
                {
                    Wx3Channel myChannel = GetMyConfbridgeChannel();
                    if (myChannel != null && channels.Contains(myChannel.id))
                    {
                        // Same rule as in ApplyConfBridge: the local track is flipped only when
                        // its state disagrees with the requested one, and no command goes back to
                        // the bridge.
                        if ((MicrophoneIsEnabled() && muted) || (!MicrophoneIsEnabled() && !muted))
                        {
                            ToggleMicrophoneTrackOnly();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in SetConfBridgeMutedChannels: " + ex);
            }
        }



        // WEBRTC METHODS
        public void StartCapture()
        {
            try
            {
                // Asks for 640x480 at 24 frames per second; the camera may deliver the nearest
                // format it supports, and any exception is only logged.
                _cameraVideoCapturer.StartCapture(640, 480, 24);
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in StartCapture: " + ex);
            }
        }

        public void StopCapture()
        {
            try
            {
                _cameraVideoCapturer.StopCapture();
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in StopCapture: " + ex);
            }
        }

        /// <summary>
        /// Does nothing before a connection exists, since it tests the field rather than building
        /// one. The local video sender's track is disabled or enabled in place rather than removed
        /// from the connection, and when a bridge exists the new state is sent for our channel.
        /// </summary>
        public void ToggleMuteCamera()
        {
            try
            {
                if (_peerConnection == null) return;
                foreach (RtpSender sender in _connection.Senders)
                {
                    if (sender.Track().Id() == _localVideoTrack.Id())
                    {
                        Console.WriteLine("Found _localVideoTrack sender");
                        var newValue = !sender.Track().Enabled();
                        sender.Track().SetEnabled(newValue);

                        if (_confBridge != null)
                        {
                            Wx3Channel myChannel = GetMyConfbridgeChannel();
                            if (myChannel != null)
                            {
                                _webviewActivity.jsSIPjsinterface.SendVideoMutedMessage(!newValue, myChannel.id);
                            }
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in ToggleMuteCamera: " + ex);
            }
        }

        /// <summary>
        /// Reports true when there is no connection, when no sender carries the local video track,
        /// or when the lookup throws, so callers treat unknown as enabled.
        /// </summary>
        public bool CameraIsEnabled()
        {
            if (_peerConnection == null) return true;
            var cameraIsEnabled = true;
            try
            {
                foreach (RtpSender sender in _connection.Senders)
                {
                    if (sender.Track().Id() == _localVideoTrack.Id())
                    {
                        cameraIsEnabled = sender.Track().Enabled();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in CameraIsEnabled: " + ex);
            }
            return cameraIsEnabled;
        }

        /// <summary>
        /// Sends a mute or unmute command for our channel through the JavaScript bridge. The
        /// command text uses escaped quotes, so a channel name X gives {\"Channel\":\"X\"}, and
        /// Regex.Escape escapes characters such as dots in the name. Single throws when our channel
        /// is missing or appears more than once, and this method doesn't catch it.
        /// </summary>
        public void SendConfBridgeMute(bool mute)
        {
            if (_confBridge != null)
            {
                Wx3Channel myChannel = _confBridge.channels.Single(chan => chan.name.Contains(_webviewActivity.sipClientHandler.sipAccountUser));
                string bridgeName = _confBridge.bridge.name;
                string jsonMessage = "";
                string command = "{\\\"Channel\\\":\\\"" + System.Text.RegularExpressions.Regex.Escape(myChannel.name) + "\\\"}";
                if (mute)
                {
                    jsonMessage = "ConfbridgeMute";
                }
                else
                {
                    jsonMessage = "ConfbridgeUnmute";
                }
                _webviewActivity.jsinterface.SendConfbridgeCommand(bridgeName, jsonMessage, command);
            }
        }

        public void ToggleMicrophone()
        {
            try
            {
                if (_confBridge != null)
                {
                    // The command is sent before the track flips, so the current state decides it:
                    // an enabled microphone sends mute(true) and is then disabled.
                    SendConfBridgeMute(_localAudioTrack.Enabled());
                }
                _localAudioTrack.SetEnabled(!_localAudioTrack.Enabled());
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in ToggleMicrophone: " + ex);
            }
        }

        /// <summary>
        /// Flips only the local track and refreshes the microphone button; the bridge is not told,
        /// which is what callers syncing to the bridge's state need.
        /// </summary>
        public void ToggleMicrophoneTrackOnly()
        {
            try
            {
                _localAudioTrack.SetEnabled(!_localAudioTrack.Enabled());
                _webviewActivity.videoViewWebRtc.videoViewControlsV2.SetMicButtonImage();
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in ToggleMicrophoneTrackOnly: " + ex);
            }
        }

        /// <summary>
        /// Reports true before the audio track exists, matching CameraIsEnabled's default.
        /// </summary>
        public bool MicrophoneIsEnabled()
        {
            if (_localAudioTrack == null) return true;
            return _localAudioTrack.Enabled();
        }

        /// <summary>
        /// The flag keeps a second switch from starting while one runs; the handler gets this
        /// client, the preview and the facing to switch to.
        /// </summary>
        public void SwitchCamera()
        {
            if (!isSwitichingCamera)
            {
                isSwitichingCamera = true;
                _cameraVideoCapturer?.SwitchCamera(new CameraSwitchHandler(this, _localView, !cameraIsFrontCamera));
            }
        }

        public void SetMicrophone(bool on)
        {
            if (_localAudioTrack == null) return;
            if (on)
            {
                _localAudioTrack.SetEnabled(true);
            }
            else
            {
                _localAudioTrack.SetEnabled(false);
            }
        }

        /// <summary>
        /// Works only on an existing connection and reports "" without one. Outbound and inbound
        /// video stats are joined, each under its own header line, and every comma is followed by a
        /// line break so each field ends up on its own line.
        /// </summary>
        public void GetStats(Action<string> onComplete)
        {
            if (_peerConnection != null)
            {
                _peerConnection.GetStats(StatsCollector.OnDelivered(delegate (RTCStatsReport stats)
                {
                    string collectedStats = "";
                    stats.StatsMap.ToList().ForEach(delegate (KeyValuePair<string, RTCStats> keyValuePair)
                    {
                        if (keyValuePair.Key.StartsWith("RTCOutboundRTPVideoStream"))
                        {
                            collectedStats += "\n--- RTCOutboundRTPVideoStream --- \n";
                            collectedStats += keyValuePair.Value.ToString();
                        }
                        else if (keyValuePair.Key.StartsWith("RTCInboundRTPVideoStream"))
                        {
                            collectedStats += "\n--- RTCInboundRTPVideoStream --- \n";
                            collectedStats += keyValuePair.Value.ToString();
                        }
                    });
                    onComplete.Invoke(collectedStats.Replace(",", ",\n"));
                }));
                return;
            }
            onComplete.Invoke("");
            return;
        }

        /// <summary>
        /// Goes through `_connection`, so unlike GetStats it builds a connection when none exists.
        /// Only stats whose keys start with the listed outbound, inbound or track prefixes are
        /// printed.
        /// </summary>
        public void PrintStats()
        {
            _connection?.GetStats(StatsCollector.OnDelivered(delegate (RTCStatsReport stats)
            {
                System.Console.WriteLine("Got stats from StatsCollector!");
                stats.StatsMap.ToList().ForEach(delegate (KeyValuePair<string, RTCStats> keyValuePair)
                {
                    if (keyValuePair.Key.StartsWith("RTCOutboundRTPVideoStream") || keyValuePair.Key.StartsWith("RTCOutboundRTPAudioStream"))
                    {
                        System.Console.WriteLine(keyValuePair.Key);
                        System.Console.WriteLine(keyValuePair.Value);
                    }
                    else if (keyValuePair.Key.StartsWith("RTCInboundRTPVideoStream") || keyValuePair.Key.StartsWith("RTCInboundRTPAudioStream"))
                    {
                        System.Console.WriteLine(keyValuePair.Key);
                        System.Console.WriteLine(keyValuePair.Value);
                    }
                    else if (keyValuePair.Key.StartsWith("RTCMediaStreamTrack_receiver") || keyValuePair.Key.StartsWith("RTCMediaStreamTrack_sender"))
                    {
                        System.Console.WriteLine(keyValuePair.Key);
                        System.Console.WriteLine(keyValuePair.Value);
                    }
                });
            }));
        }

        /// <summary>
        /// Destroys every matched and new video tile; the dictionaries are left as they are and the
        /// teardown caller clears them afterwards.
        /// </summary>
        private void DestroyParts()
        {
            if (_videoParts != null && _videoParts.Count > 0)
            {
                foreach (var part in _videoParts)
                {
                    part.Value?.Destroy();
                }
            }
            if (_newVideoParts != null && _newVideoParts.Count > 0)
            {
                foreach (var part in _newVideoParts)
                {
                    part.Value?.Destroy();
                }
            }
        }

        /// <summary>
        /// Chains set-remote, create-answer and set-local through callbacks. If gathering was
        /// already Complete when the local description was set, the answer is sent from here;
        /// otherwise OnIceGatheringChange sends it when gathering reaches Complete. Any step's
        /// error is only printed, which ends the chain. The first `_connection` access may build
        /// the connection, with the local tracks added before the remote offer is applied.
        /// </summary>
        public void ReceiveOffer(SessionDescription sdp)
        {
            try
            {
                System.Console.WriteLine("Receive Offer - SetRemoteDescription");
                System.Console.WriteLine("Receive Offer - ConnectionState: " + _connection.ConnectionState());
                System.Console.WriteLine(sdp.Description);
                _connection.SetRemoteDescription(SdpObserver.OnSet(delegate
                {
                    System.Console.WriteLine("Receive Offer - Before Before CreateAnswer");
                    MediaConstraints constraints = new MediaConstraints();
                    System.Console.WriteLine("Receive Offer - Before CreateAnswer");
                    _connection.CreateAnswer(SdpObserver.OnCreate(delegate (SessionDescription answerSdp)
                    {
                        System.Console.WriteLine("Receive Offer - Before SetLocalDescription");
                        _connection.SetLocalDescription(SdpObserver.OnSet(delegate
                            {
                                System.Console.WriteLine("Receive Offer - Local description set");
                                if (_currentIceGatheringState == PeerConnection.IceGatheringState.Complete)
                                {
                                    System.Console.WriteLine("Receive Offer - SendSessionDescription (icegatheringstate = complete)");
                                    ThreadPool.QueueUserWorkItem((object o) =>
                                    {
                                        // Reads the description the connection holds at send time
                                        // rather than reusing answerSdp.
                                        SessionDescription localSdp = _connection.LocalDescription;
                                        _webviewActivity.RunOnUiThread(() =>
                                        {
                                            _webviewActivity.jsSIPjsinterface.SendSessionDescription(localSdp.Type.ToString(), localSdp.Description);
                                        });
                                    });
                                }
                            }, delegate (string error)
                            {
                                System.Console.WriteLine("Receive Offer - Error setting Local Description");
                            }), answerSdp);
                    }, delegate (string error)
                    {
                        System.Console.WriteLine("Receive Offer - Error creating answer Sdp");
                    }), constraints);
                }, delegate (string error)
                {
                    System.Console.WriteLine("Receive Offer - Error setting remote description");
                }), sdp);
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in ReceiveOffer: " + ex);
            }
        }

        /// <summary>
        /// Applies the remote answer to an offer made by MakeOffer; an error is only printed.
        /// </summary>
        public void ReceiveAnswer(SessionDescription answerSdp)
        {
            try
            {
                System.Console.WriteLine("Receive Answer - SetRemoteDescription");
                System.Console.WriteLine(answerSdp.Description);
                _connection.SetRemoteDescription(SdpObserver.OnSet(delegate
                {
                    System.Console.WriteLine("Receive Answer - remote description set");
                }, delegate (string err)
                {
                    System.Console.WriteLine("Receive Answer - Error setting remote description");
                }), answerSdp);
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in ReceiveAnswer: " + ex);
            }
        }

        /// <summary>
        /// completionHandler is called only when both steps succeed, with the offer and an empty
        /// string; on either failure it is never called.
        /// </summary>
        public void MakeOffer(Action<SessionDescription, string> completionHandler)
        {
            try
            {
                System.Console.WriteLine("Make Offer");
                MediaConstraints constraints = new MediaConstraints();
                _connection.CreateOffer(SdpObserver.OnCreate(delegate (SessionDescription offerSdp)
                {
                    System.Console.WriteLine("Make Offer - Offer Created");
                    System.Console.WriteLine(offerSdp.Description);
                    _connection.SetLocalDescription(SdpObserver.OnSet(delegate
                    {
                        System.Console.WriteLine("Make Offer - Local description set");
                        completionHandler.Invoke(offerSdp, "");
                    }, delegate (string error)
                    {
                        System.Console.WriteLine("Make Offer - Error setting Local Description");
                    }), offerSdp);
                }, delegate (string error)
                {
                    System.Console.WriteLine("Make Offer - Error creating answer Sdp");
                }), constraints);
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in MakeOffer: " + ex);
            }
        }

        public void ReceiveCandidate(IceCandidate candidate)
        {
            // Goes through `_connection`, so a candidate arriving before any offer builds the
            // connection first.
            _connection.AddIceCandidate(candidate);
        }

        // PeerConnections are costly, each of them creates a new thread and hogs all connections.
        // Keep only one instance of peerconnection in your app.
        private PeerConnection SetupPeerConnection()
        {
            // Reset for every new connection so ReceiveOffer never sees a Complete left over from
            // a connection that was disposed.
            _currentIceGatheringState = PeerConnection.IceGatheringState.New;

            PeerConnection.RTCConfiguration configuration = new PeerConnection.RTCConfiguration(_iceServers);
            // Unified Plan semantics, with TCP candidates turned off so only UDP candidates are
            // gathered.
            configuration.SdpSemantics = Xam.WebRtc.Android.PeerConnection.SdpSemantics.UnifiedPlan;
            configuration.IceCandidatePoolSize = 2; // 2 is default
            configuration.DisableIpv6 = true; // Might break 02 webrtc jvb - gathering mDNS candidates takes a long time
            configuration.TcpCandidatePolicy = Xam.WebRtc.Android.PeerConnection.TcpCandidatePolicy.Disabled;

            // Passing `this` routes every connection callback to the observer methods below.
            PeerConnection connection = _peerConnectionFactory.CreatePeerConnection(configuration, this);

            // create a random UUID for our media streams
            string streamId = System.Guid.NewGuid().ToString();

            // Both local tracks carry the same random stream id, so the far end sees them as one
            // stream.
            connection.AddTrack(_localAudioTrack, new[] { streamId });
            connection.AddTrack(_localVideoTrack, new[] { streamId });

            return connection;
        }

        /// <summary>
        /// Remote renderers are not mirrored, use the balanced aspect scaling and share the same
        /// EGL context as the preview.
        /// </summary>
        private void InitView(SurfaceViewRenderer view)
        {
            view.SetMirror(false);
            view.SetEnableHardwareScaler(true);
            view.SetScalingType(RendererCommon.ScalingType.ScaleAspectBalanced);
            view.Init(_eglBase.EglBaseContext, null);
        }

        public void Disconnect()
        {
            if (_peerConnection != null)
            {
                // Run in new thread to avoid blocking the main thread
                Task.Run(() =>
                {
                    // The lock is _connectionLock, the one the getter builds under. The inner null
                    // check covers a second Disconnect queued before the first one ran.
                    lock (_connectionLock)
                    {
                        if (_peerConnection != null)
                        {
                            // Close comes before Dispose, and nulling the field means the next
                            // `_connection` read builds a fresh connection.
                            _peerConnection?.Close();
                            _peerConnection?.Dispose();
                            _peerConnection = null;
                        }
                    }
                });
            }
        }

        // IOBSERVER METHODS
        public void OnAddStream(MediaStream stream)
        {
            // Streams carrying any audio track only get that track enabled at full volume and
            // never get a video tile, because the video branch is in the else. For video, the
            // first track gets a renderer created and initialised on the UI thread and its sink
            // attached on a pool thread. The tile is then built and registered as new on the UI
            // thread, screen share is rechecked and ApplyConfBridge tries to match the tile.
            try
            {
                Console.WriteLine("WebRtcClient PeerConnection.OnAddStream");
                Console.WriteLine("WEBRTC_DEBUG OnAddStream");

                // Only logs; processing goes on either way.
                if (_videoParts.ContainsKey(stream.Id))
                {
                    Console.WriteLine("New Stream already in videoParts!");
                }

                // Check for audio tracks
                var audioTracks = stream?.AudioTracks?.OfType<AudioTrack>();
                if (audioTracks.ToList().Count > 0)
                {
                    audioTracks?.FirstOrDefault()?.SetEnabled(true);
                    audioTracks?.FirstOrDefault()?.SetVolume(1);
                }
                else
                {
                    Console.WriteLine("WEBRTC_DEBUG OnAddStream Video");

                    // Handling video tracks
                    var videoTracks = stream?.VideoTracks?.OfType<VideoTrack>();
                    var videoTrack = videoTracks?.FirstOrDefault();
                    if (videoTrack != null)
                    {
                        var trackId = videoTrack.Id();

                        // So not to add the same VideoPart twice
                        if (_newVideoParts.ContainsKey(trackId))
                        {
                            return;
                        }

                        // The track is enabled before its sink is attached, so frames flow as soon
                        // as the renderer is hooked up.
                        videoTrack.SetEnabled(true);

                        // UI thread related calls
                        _webviewActivity.RunOnUiThread(() =>
                        {
                            // SurfaceViewRenderer is a view, so it is created and initialised on
                            // the UI thread.
                            var renderer = new SurfaceViewRenderer(_webviewActivity);
                            InitView(renderer);

                            ThreadPool.QueueUserWorkItem((object o) =>
                            {
                                // Attaching the sink runs on a pool thread, and building the tile
                                // goes back to the UI thread afterwards.
                                videoTrack.AddSink(renderer);
                                _webviewActivity.RunOnUiThread(() =>
                                {
                                    TextView txtView = new TextView(Application.Context);
                                    RelativeLayout border = new RelativeLayout(Application.Context);
                                    RelativeLayout localContainerMicIcon = new RelativeLayout(Application.Context);
                                    ImageView micMutedImg = new ImageView(Application.Context);
                                    RelativeLayout vPartContainer = _remoteVideoView.CreateRemoteView(renderer, txtView, border, localContainerMicIcon, micMutedImg);

                                    VideoPart vPart = new VideoPart(stream, trackId, renderer, vPartContainer, txtView, border, localContainerMicIcon, micMutedImg);
                                    // Keyed by track id until ApplyConfBridge moves the tile into
                                    // `_videoParts` under its channel id.
                                    _newVideoParts.Add(trackId, vPart);

                                    // The first remote tile goes into an empty main grid at once,
                                    // before any bridge match, so video shows immediately.
                                    if (_remoteVideoView.ChildCount == 0)
                                    {
                                        _remoteVideoView.AddRemoteView(vPartContainer);
                                    }

                                    // If the new VideoPart is the screenshare, toggle screenshare otherwise check to toggle screenshare.
                                    var newTrackIdChannelId = GetChannelIdByTrackId(trackId);
                                    // Re-runs the layout when the new track belongs to the
                                    // announced share channel, or, before a bridge exists, when
                                    // sharing is on with no channel and there are now at least two
                                    // new tiles.
                                    if (!string.IsNullOrEmpty(newTrackIdChannelId) && !string.IsNullOrEmpty(screenShareIncomingChannelId) && screenShareIncomingChannelId == newTrackIdChannelId)
                                    {
                                        ToggleScreenShare();
                                    }
                                    else if (_confBridge == null && screenShare && _newVideoParts.Count > 1 && string.IsNullOrEmpty(screenShareIncomingChannelId))
                                    {
                                        ToggleScreenShare();
                                    }
                                    // Add when we receive streams
                                    ApplyConfBridge(vPart);
                                });
                            });
                        });
                    }
                }

                return;
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in OnAddStream: " + ex);
            }
            return;
        }


        public void OnAddTrack(RtpReceiver p0, MediaStream[] p1)
        {
            // Only logs; remote media is turned into tiles in OnAddStream.
            System.Console.WriteLine("WebRtcClient PeerConnection.OnAddTrack");
        }

        public void OnConnectionChange(PeerConnection.PeerConnectionState newState)
        {
            System.Console.WriteLine("WebRtcClient PeerConnection.OnConnectionChange " + newState);
        }

        public void OnDataChannel(DataChannel p0)
        {
            System.Console.WriteLine("WebRtcClient PeerConnection.OnDataChannel");
        }

        public void OnIceCandidate(IceCandidate candidate)
        {
            // Candidates are only logged here and not sent one by one; the whole local description
            // is sent once gathering completes, in OnIceGatheringChange or ReceiveOffer.
            System.Console.WriteLine("WebRtcClient PeerConnection.OnIceCandidate");
            System.Console.WriteLine(candidate.SdpMLineIndex + " : " + candidate.SdpMid + " : " + candidate.ServerUrl);
            System.Console.WriteLine(candidate.Sdp);
        }

        public void OnIceCandidatesRemoved(IceCandidate[] p0)
        {
            System.Console.WriteLine("WebRtcClient PeerConnection.OnIceCandidatesRemoved");
        }

        public void OnIceConnectionChange(PeerConnection.IceConnectionState newState)
        {
            System.Console.WriteLine("WebRtcClient PeerConnection.OnIceConnectionChange " + newState);
            try
            {
                // Connected and Completed both count as up; any other state seen while up,
                // including Disconnected, Failed or Closed, triggers the teardown below.
                if (newState == PeerConnection.IceConnectionState.Connected || newState == PeerConnection.IceConnectionState.Completed)
                {
                    if (!_isConnected)
                    {
                        // Setting the flag first means a later Completed after Connected doesn't
                        // notify the page again or start a second logging loop.
                        _isConnected = true;
                        _webviewActivity.RunOnUiThread(() =>
                        {
                            _webviewActivity.jsinterface.CallStateChanged(_isConnected);
                        });

                        // Add webrtc sender logging
                        ThreadPool.QueueUserWorkItem((object o) =>
                        {
                            // The loop checks the flag only after each 5-second sleep, so it can
                            // outlive the teardown by up to that long.
                            while (_isConnected)
                            {
                                try
                                {
                                    foreach (RtpSender sender in _peerConnection.Senders)
                                    {
                                        System.Console.WriteLine("Sender ID: " + sender.Id() + ", Type: " + sender.GetType());
                                    }
                                }
                                catch (Exception ex)
                                {
                                    System.Console.WriteLine("WebRtcClient exception in debug loop");
                                    System.Console.WriteLine(ex);
                                }
                                Thread.Sleep(5000);
                            }
                        });
                    }

                }
                else if (_isConnected)
                {
                    isSwitichingCamera = false;
                    // Cleared before anything else so the Closed state that Disconnect itself can
                    // cause does not run the teardown a second time.
                    _isConnected = false;

                    // Tiles are destroyed before the dictionaries are cleared, and view removal is
                    // posted to the UI thread.
                    DestroyParts();
                    // Has to run on the UI thread
                    _webviewActivity.RunOnUiThread(() =>
                    {
                        _remoteVideoView.ClearViews();
                        _remoteMiniView.ClearViews();
                    });

                    _videoParts.Clear();
                    _audioParts.Clear();
                    _newVideoParts.Clear();
                    _sdpParts.Clear();

                    // The camera is re-enabled, the microphone is turned back on and screen share
                    // is turned off, so the next call starts from defaults.
                    _localVideoTrack?.SetEnabled(true);
                    _confBridge = null;
                    // With an empty channel id and share off, ToggleScreenShare takes its reset
                    // branch.
                    SetScreenShareState(false, "", false);
                    SetMicrophone(true);

                    // Disposes the connection on a background task; the next offer or candidate
                    // builds a new one.
                    Disconnect();

                    _webviewActivity.RunOnUiThread(() =>
                    {
                        _webviewActivity.jsinterface.CallStateChanged(false);
                    });
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in OnIceConnectionChange: " + ex);
            }
        }

        public void OnIceConnectionReceivingChange(bool p0)
        {
            System.Console.WriteLine("WebRtcClient PeerConnection.OnIceConnectionReceivingChange");
        }

        public void OnIceGatheringChange(PeerConnection.IceGatheringState newState)
        {
            System.Console.WriteLine("WebRtcClient PeerConnection.OnIceGatheringChange " + newState);
            try
            {
                // Every gathering state is reported to the page in lower case, and on Complete the
                // connection's local description is sent. That send covers descriptions set by
                // MakeOffer too, and answers whose local description was set before gathering
                // completed.
                ThreadPool.QueueUserWorkItem((object o) =>
                {
                    // Sending callback
                    _webviewActivity.RunOnUiThread(() =>
                    {
                        _webviewActivity.jsSIPjsinterface.SendIceGatheringState(newState.ToString().ToLower());
                    });

                    if (newState == PeerConnection.IceGatheringState.Complete)
                    {
                        System.Console.WriteLine("OnIceGatheringChange Complete - SendSessionDescription");
                        SessionDescription sdp = _connection.LocalDescription;
                        _webviewActivity.RunOnUiThread(() =>
                        {
                            _webviewActivity.jsSIPjsinterface.SendSessionDescription(sdp.Type.ToString(), sdp.Description);
                        });
                    }
                });

                // Stored right after queuing, so a ReceiveOffer success callback that runs later
                // sees Complete and sends the answer itself.
                _currentIceGatheringState = newState;
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in OnIceGatheringChange: " + ex);
            }
        }

        public void OnRemoveStream(MediaStream stream)
        {
            System.Console.WriteLine("WebRtcClient PeerConnection.OnRemoveStream");
            Console.WriteLine("WEBRTC_DEBUG CurrentThread: " + Java.Lang.Thread.CurrentThread().Name);

            try
            {
                // Only matched tiles are searched, by their main stream id; a removed stream whose
                // tile is still in `_newVideoParts` is not handled here.
                var entry = _videoParts.Where((part) =>
                {
                    if (part.Value == null || part.Value.mainStream == null || string.IsNullOrEmpty(part.Value.mainStream.Id))
                    {
                        return false;
                    }
                    return part.Value?.mainStream?.Id == stream.Id;
                });

                if (entry != null)
                {
                    // A default pair means no tile matched, so there is nothing to remove.
                    if (entry.FirstOrDefault().Equals(default(KeyValuePair<string, VideoPart>)))
                    {
                        return;
                    }
                    var vPart = entry.FirstOrDefault().Value;

                    if (vPart != null)
                    {
                        var channelId = GetChannelIdByTrackId(vPart.trackId);

                        // Screen share is turned off when the stream carrying the share channel
                        // goes away.
                        if (screenShare && channelId == screenShareIncomingChannelId)
                        {
                            SetScreenShareState(false, "", false);
                        }

                        _webviewActivity.RunOnUiThread(() =>
                        {
                            // The container is removed from whichever grid currently holds it,
                            // since screen share may have moved it to the mini grid.
                            if (vPart.videoPartContainer.Parent is RemoteVideoGridLayout)
                            {
                                _remoteVideoView.RemoveRemoteView(vPart.videoPartContainer);
                            }
                            else if (vPart.videoPartContainer.Parent is RemoteMiniGridLayout)
                            {
                                _remoteMiniView.RemoveRemoteView(vPart.videoPartContainer);
                            }

                            ThreadPool.QueueUserWorkItem((object o) =>
                            {
                                // Destroy it on a separate thread in case it blocks the UI thread
                                vPart?.Destroy();
                                // Both calls use the channel found through the sdp parts, and
                                // CleanupChannelParts then drops that channel's new tiles and sdp
                                // parts.
                                _videoParts.Remove(channelId);
                                CleanupChannelParts(channelId);
                            });
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Exception in OnRemoveStream: " + ex);
            }
        }

        public void OnRenegotiationNeeded()
        {
            System.Console.WriteLine("WebRtcClient PeerConnection.OnRenegotiationNeeded");
        }

        public void OnSelectedCandidatePairChanged(CandidatePairChangeEvent e)
        {
            System.Console.WriteLine("WebRtcClient PeerConnection.OnSelectedCandidatePairChanged");
        }

        public void OnSignalingChange(PeerConnection.SignalingState newState)
        {
            System.Console.WriteLine("WebRtcClient PeerConnection.OnSignalingChange " + newState);
        }

        public void OnTrack(RtpTransceiver transceiver)
        {
            // Only logs; tiles are created from OnAddStream rather than from transceiver events.
            System.Console.WriteLine("WebRtcClient PeerConnection.OnTrack");
        }

        // DATACHANNEL METHODS
        public void OnBufferedAmountChange(long p0)
        {
            // The DataChannel observer callbacks only write a log line.
            System.Console.WriteLine("WebRtcClient DataChannel.OnBufferedAmountChange");
        }

        public void OnMessage(DataChannel.Buffer p0)
        {
            System.Console.WriteLine("WebRtcClient DataChannel.OnMessage");
        }

        public void OnStateChange()
        {
            System.Console.WriteLine("WebRtcClient DataChannel.OnStateChange");
        }

    }
}
