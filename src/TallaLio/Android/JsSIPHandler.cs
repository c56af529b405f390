/*
 * Bridges native Android call handling and a hidden WebView that runs the JavaScript SIP stack.
 * JsSIPHandler plugs that stack into the shared SipClientHandler static delegates and forwards
 * user actions such as answer, dial and hang up. JsSIPWebViewJSInterface is the object page script
 * calls to pass SDP, conference and call events into the native WebRTC client and call handler,
 * and it also sends script calls back into the page. ExecuteJS drops scripts until webViewLoaded
 * is set, so a registration requested earlier waits in registerOnLoad for the load event.
 * JsInterfaceCallback turns script results into bool or string callbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Timers;
using Android.App;
using Android.Content;
using Android.Net;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Webkit;
using Android.Provider;
using AndroidX.Core.App;
using Newtonsoft.Json;
using Android;
using Java.Interop;
using Object = Java.Lang.Object;
using PelteRo.Common;
using PelteRo.Common.SIP.ConfBridge;
using Xam.WebRtc.Android;
using Android.Text;
using Xamarin.Essentials;

namespace TallaLio.Android
{
    /// <summary>
    /// Groups the views of one participant tile with the participant id; only the mute icon is
    /// changed here.
    /// </summary>
    public class AudioPart
    {
        public TextView textView;
        public RelativeLayout audioPartContainer;
        public RelativeLayout border;
        public ImageView micMutedImage;
        public string id;

        public AudioPart(string id, TextView textView, RelativeLayout border, ImageView micMutedImage)
        {
            this.id = id;
            this.textView = textView;
            this.border = border;
            this.micMutedImage = micMutedImage;
        }

        /// <summary>
        /// Posts to the UI thread through the activity singleton, so the method can be called from
        /// any thread. Gone, unlike Invisible, frees the icon's layout space.
        /// </summary>
        public void SetMicMuted(bool muted)
        {
            WebviewActivity.GetInstance().RunOnUiThread(() =>
            {
                micMutedImage.Visibility = muted ? ViewStates.Visible : ViewStates.Gone;
            });
        }
    }

    public class JsSIPHandler : SipClientHandler
    {
        private JsSIPWebViewJSInterface jsSIPjsinterface;
        private CallHandler callHandler;
        /// <summary>
        /// Set when registration is requested before the page has loaded, and consumed once on the
        /// load event.
        /// </summary>
        private bool registerOnLoad = false;

        /// <summary>
        /// Static, so all instances share one device id file in the baresip home folder.
        /// </summary>
        private static string uuidFile = WebviewActivity.home + @"/uuid";

        /// <summary>
        /// Installs the static delegates that every SipClientHandler caller uses, so building
        /// another handler replaces them.
        /// </summary>
        public JsSIPHandler(WebviewActivity activity, DeviceHandler deviceHandler, CallHandler callHandler) : base(activity, deviceHandler)
        {
            // We need to wrap these actions in delegates in order to "resolve" the jsSIPjsinterface variable
            // when they are called. If we don't use a delegate (lambda) the variable is resolved when SipHandler is instantiated.
            SipClientHandler.Register = new Action(() => activity.RunOnUiThread(() => jsSIPjsinterface.Register()));
            SipClientHandler.Unregister = new Action(() => activity.RunOnUiThread(() => jsSIPjsinterface.Unregister()));
            SipClientHandler.CallHasVideo = new Action<Action<bool>>((Action<bool> cb) => activity.RunOnUiThread(() => jsSIPjsinterface.CallHasVideo(cb)));
            SipClientHandler.CallActive = new Action<Action<bool>>((Action<bool> cb) => activity.RunOnUiThread(() => jsSIPjsinterface.CallActive(cb)));
            SipClientHandler.Registered = new Action<Action<bool>>((Action<bool> cb) => activity.RunOnUiThread(() => jsSIPjsinterface.Registered(cb)));
            SipClientHandler.GetPlatform = new Func<string>(() => "android");
            SipClientHandler.GetUUID = new Func<string>(JsSIPGetUUID);
            this.callHandler = callHandler;
            // Copied from the activity, so the activity's interface must exist before this
            // constructor runs. The delegates above read this field only when they are invoked.
            this.jsSIPjsinterface = activity.jsSIPjsinterface;

            // Lets a registration deferred by Init run once the page reports that it has loaded.
            activity.JsWebviewLoaded += OnJsSIPWebviewLoaded;
        }

        /// <summary>
        /// The flag is cleared before registering, so each deferred request registers once even if
        /// the load event fires again.
        /// </summary>
        private void OnJsSIPWebviewLoaded()
        {
            if (registerOnLoad)
            {
                registerOnLoad = false;
                jsSIPjsinterface.Register();
            }
        }

        /// <summary>
        /// sipAccountUser changes only for a non-null account. The rest runs on the UI thread
        /// because WebView calls belong there. A changed config restarts the user agent with
        /// reload, but ExecuteJS drops that call while the page is unloaded; only Register is then
        /// queued for the load event.
        /// </summary>
        public override void Init(PelteRo.Common.SIP.SipAccount account, bool account_config_changed)
        {

            if (account != null)
                sipAccountUser = account.sip_user;

            activity.RunOnUiThread(() =>
            {
                if (account_config_changed)
                {
                    jsSIPjsinterface.StartUserAgent(true);
                    if (!jsSIPjsinterface.webViewLoaded)
                    {
                        // Webview not ready - wait until it gets ready
                        registerOnLoad = true;
                    }
                }
                else if (jsSIPjsinterface.webViewLoaded)
                {
                    jsSIPjsinterface.Register();
                }
                else
                {
                    // Webview not ready - wait until it gets ready
                    registerOnLoad = true;
                }
            });

        }

        /// <summary>
        /// A null or empty id is replaced by a new GUID, and the file is overwritten whole.
        /// </summary>
        private static void SetUUID(string uuid)
        {
            if (string.IsNullOrEmpty(uuid))
            {
                uuid = Guid.NewGuid().ToString();
            }

            File.WriteAllText(uuidFile, uuid);
        }

        /// <summary>
        /// Returns the stored id, or creates and saves a GUID when the file is missing or empty, so
        /// later launches get the same id. IO errors are only logged. The result may then be null,
        /// or a new GUID that was not saved.
        /// </summary>
        internal static string JsSIPGetUUID()
        {
            string uuid = null;

            try
            {
                if (File.Exists(uuidFile))
                {
                    using (StreamReader sr = new StreamReader(uuidFile))
                    {
                        uuid = sr.ReadToEnd();
                    }
                }

                if (string.IsNullOrEmpty(uuid))
                {
                    uuid = Guid.NewGuid().ToString();
                    SetUUID(uuid);

                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception in JsSIPGetUUID" + e);
            }

            return uuid;
        }

        /// <summary>
        /// Posted to the UI thread so the WebView is called there.
        /// </summary>
        public override void Answer(SoftphoneCall call)
        {
            activity.RunOnUiThread(() => jsSIPjsinterface.AnswerCall());
        }

        /// <summary>
        /// Passes the current mute flag before flipping it. With AudioMute true,
        /// SetMicrophone(true) runs and AudioMute becomes false.
        /// </summary>
        public override void ToggleAudio(SoftphoneCall call)
        {
            activity.webRtcClient.SetMicrophone(call.AudioMute);
            call.AudioMute = !call.AudioMute;

        }

        public override void Hangup()
        {
            jsSIPjsinterface.HangupCall();
        }

        /// <summary>
        /// Ignores the call argument and returns the app label, or Call when the label is null or
        /// empty.
        /// </summary>
        public override string GetDisplayName(object baseCall)
        {
            if (string.IsNullOrEmpty(activity.AppLabel))
                return "Call";

            return activity.AppLabel;
        }

        /// <summary>
        /// Returns unknown for every call; the argument is not read.
        /// </summary>
        public override string GetOtherPart(object baseCall)
        {
            return "unknown";
        }

        /// <summary>
        /// Forwards the event to the call handler without keeping any state here.
        /// </summary>
        public void HandleStackEvent(SipClientEvent ev, object call)
        {
            this.callHandler.HandleStackEvent(ev, call);
        }

        public override SipClientType GetSipClientType()
        {
            return SipClientType.JSSIP;
        }

        /// <summary>
        /// Video calls open the video view first. Activate runs in both cases, with the flag saying
        /// whether video is present, and the layout refresh comes last.
        /// </summary>
        public override void OnCallEstablished(bool videoCall)
        {
            if (videoCall)
                activity.StartVideoView();

            activity.videoViewWebRtc.Activate(videoCall);
            activity.UpdateContentView();
        }

        /// <summary>
        /// The surface is deactivated and the layout refreshed before the WebRTC client
        /// disconnects.
        /// </summary>
        public override void OnCallClosed()
        {
            activity.videoViewWebRtc.Deactivate();
            activity.UpdateContentView();
            activity.webRtcClient.Disconnect();
        }

        public override void StartVideoView()
        {
            activity.UpdateContentView();
            activity.videoViewWebRtc.videoViewControls.ShowMenuViewInitial();
        }

        public override global::Android.Views.View GetVideoView()
        {
            return activity.videoViewWebRtc;
        }

        public override void UpdateVideoViewDuration(string currentDuration)
        {
            activity.videoViewWebRtc.videoViewControls.UpdateDuration(currentDuration);
        }

        /// <summary>
        /// Any state other than Terminated means a call exists, so dialling only brings that call
        /// to the front. It opens the full-screen video view when the call has video and is not
        /// ringing, and the call screen otherwise. The number goes to the script only when no call
        /// is live.
        /// </summary>
        public override void Dial(string number)
        {
            if (callHandler.GetCurrentCallState() != SoftphoneCallState.Terminated)
            {
                // The video check is an asynchronous script round trip. This callback runs when
                // the page answers, and its exceptions are logged.
                SipClientHandler.CallHasVideo.Invoke((bool hasVideo) =>
                {
                    try
                    {
                        if (hasVideo && callHandler.GetCurrentCallState() != SoftphoneCallState.Ringing)
                        {
                            SipClientHandler.videoViewShouldBeOpen = true;
                            activity.UpdateContentView();
                            activity.videoViewWebRtc.videoViewControls.TouchStart();
                        }
                        else
                        {
                            activity.callScreen.Show();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Exception(ex);
                    }

                }
                );
            }
            else
                jsSIPjsinterface.Call(number);

        }

        public override void StartCapture()
        {
            activity.webRtcClient.StartCapture();
        }

        public override void StopCapture()
        {
            activity.webRtcClient.StopCapture();
        }
    }

    /// <summary>
    /// Registered as clientapp in the SIP WebView. Methods marked Export and JavascriptInterface
    /// are called by page script off the UI thread. The Relay and JsSIPEvent methods catch and log
    /// their own exceptions and return false.
    /// </summary>
    public class JsSIPWebViewJSInterface : Object
    {
        private WebviewActivity webviewActivity;
        /// <summary>
        /// Set by the activity when the page finishes loading; until then ExecuteJS drops scripts.
        /// </summary>
        public bool webViewLoaded = false;

        public JsSIPWebViewJSInterface(WebviewActivity wa)
        {
            webviewActivity = wa;
        }

        /// <summary>
        /// Resolved on each access, so a WebView created after this object is found. It is null
        /// when the activity or its view is missing.
        /// </summary>
        WebView jsSIPwebview
        {
            get { return webviewActivity?.jsSIPwebview; }
        }

        /// <summary>
        /// Any type other than offer, compared case-insensitively, is handled as an answer, so
        /// pranswer goes to ReceiveAnswer.
        /// </summary>
        [Export]
        [JavascriptInterface]
        public bool RelaySdp(string type, string description)
        {
            Console.WriteLine("got jssip sdp! : " + type + " : " + description);
            try
            {
                global::Xam.WebRtc.Android.SessionDescription.SdpType sdpType = (type.ToLower() == "offer") ?
                    global::Xam.WebRtc.Android.SessionDescription.SdpType.Offer :
                    global::Xam.WebRtc.Android.SessionDescription.SdpType.Answer;
                global::Xam.WebRtc.Android.SessionDescription sdp =
                    new Xam.WebRtc.Android.SessionDescription(sdpType, description);
                Console.WriteLine("Created SessionDescription object");
                if (sdpType == Xam.WebRtc.Android.SessionDescription.SdpType.Offer)
                    webviewActivity.webRtcClient.ReceiveOffer(sdp);
                else
                    webviewActivity.webRtcClient.ReceiveAnswer(sdp);
            }
            catch (Exception e)
            {
                Logging.Error("Exception in RelaySdp: " + e);
            }

            return false;
        }

        /// <summary>
        /// Both JSON strings are parsed before anything is applied, so a parse error changes
        /// nothing. An empty parts list skips the bridge info too. Parts are set before the bridge.
        /// </summary>
        [Export]
        [JavascriptInterface]
        public bool RelayConfBridgeInfo(string confBridgeInfo, string sdpPartsJson)
        {
            Console.WriteLine("RelayConfBridgeInfo! confBridgeInfo: " + confBridgeInfo);
            Console.WriteLine("RelayConfBridgeInfo! sdpParts: " + sdpPartsJson);
            try
            {
                Wx3ConfBridgeInfo confBridgeObj = Newtonsoft.Json.JsonConvert.DeserializeObject<Wx3ConfBridgeInfo>(confBridgeInfo);
                IList<Wx3ConfBridgeSdpPart> sdpPartsList = Newtonsoft.Json.JsonConvert.DeserializeObject<IList<Wx3ConfBridgeSdpPart>>(sdpPartsJson);
                if (sdpPartsList.Count > 0)
                {
                    webviewActivity.webRtcClient.SetSdpParts(sdpPartsList);
                    webviewActivity.webRtcClient.SetConfBridge(confBridgeObj);
                }
                
            }
            catch (Exception e)
            {
                Logging.Error("Exception in RelayConfBridgeInfo: "+ e);
            }

            return false;
        }

        [Export]
        [JavascriptInterface]
        public bool RelayConfBridgeTalking(string confBridgeTalking)
        {
            Console.WriteLine("RelayConfBridgeTalking! : " + confBridgeTalking);
            try
            {
                // Expects a flat JSON object; a nested object or array value makes deserialization
                // throw, and the error is logged.
                IDictionary<String, String> talkingChannels = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(confBridgeTalking);

                webviewActivity.webRtcClient.ApplyConfBridgeTalking(talkingChannels);

            }
            catch (Exception e)
            {
                Logging.Error("Exception in RelayConfBridgeTalking: " + e);
            }

            return false;
        }

        /// <summary>
        /// muted arrives as text. Only exact lowercase true counts, so True or 1 mean unmuted.
        /// </summary>
        [Export]
        [JavascriptInterface]
        public bool RelayConfBridgeMuted(string channelsJson, string muted)
        {
            Console.WriteLine("RelayConfBridgeMuted! : " + channelsJson);
            try
            {
                IList<String> channels = Newtonsoft.Json.JsonConvert.DeserializeObject<List<String>>(channelsJson);

                webviewActivity.webRtcClient.SetConfBridgeMutedChannels(channels, muted == "true");

            }
            catch (Exception e)
            {
                Logging.Error("Exception in RelayConfBridgeMuted: " + e);
            }

            return false;
        }

        [Export]
        [JavascriptInterface]
        public bool RelayJsonMessage(string json)
        {
            Console.WriteLine("RelayJsonMessage! : " + json);

            try
            {
                IDictionary<String, String> keyValue = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                string val;
                if (keyValue.ContainsKey("type") && keyValue.TryGetValue("type", out val))
                {
                    if(val == "video_muted")
                    {
                        keyValue.TryGetValue("videoMuted", out string videoMuted);
                        keyValue.TryGetValue("channelId", out string channelId);
                        // A missing videoMuted counts as false, and a missing channelId is passed
                        // as null.
                        webviewActivity.webRtcClient.SetVideoMutedState(videoMuted == "true", channelId);
                    }
                    else if(val == "screen_share")
                    {
                        
                        keyValue.TryGetValue("channel_id", out string channelId);
                        keyValue.TryGetValue("screen_share", out string screenShare);
                        keyValue.TryGetValue("screen_share_initial_track", out string initialTrack);
                        // A missing flag leaves its string null, which compares unequal to true
                        // and so becomes false.
                        bool screenShareBool = screenShare == "true";
                        bool initialTrackBool = initialTrack == "true";
                        webviewActivity.webRtcClient.SetScreenShareState(screenShareBool, channelId, initialTrackBool);
                    }
                    
                }

            }
            catch (Exception e)
            {
                Logging.Error("Exception in RelayJsonMessage: " + e);
            }

            return false;
        }

        [Export]
        [JavascriptInterface]
        public bool JsSIPEventRegistered(bool success)
        {
            Console.WriteLine("JsSIPEventRegistered! " + success );
            try
            {
                if (success)
                    webviewActivity.callHandler.HandleStackEvent(SipClientHandler.SipClientEvent.REGISTER_OK, null);
                else
                    webviewActivity.callHandler.HandleStackEvent(SipClientHandler.SipClientEvent.REGISTER_FAIL, null);

            }
            catch (Exception e)
            {
                Logging.Error("Exception in JsSIPEventRegistered: " + e);
            }
            return false;
        }

        [Export]
        [JavascriptInterface]
        public bool JsSIPEventCall(string type)
        {
            Console.WriteLine("JsSIPEventCall! " + type);
            try
            {
                if (type == "incoming")
                    webviewActivity.callHandler.HandleStackEvent(SipClientHandler.SipClientEvent.CALL_INCOMING, null);
                else if (type == "outgoing")
                    webviewActivity.callHandler.HandleStackEvent(SipClientHandler.SipClientEvent.CALL_OUTGOING, null);
                else if (type == "established")
                    webviewActivity.callHandler.HandleStackEvent(SipClientHandler.SipClientEvent.CALL_ESTABLISHED, null);
                else if (type == "closed")
                {
                    // Stats are collected only when the sendCallStats preference is exactly YES;
                    // it defaults to NO.
                    if (Preferences.Get("sendCallStats", "NO") == "YES")
                    {
                        string callInfo = "--- Extra call Info ---\n";
                        if (webviewActivity.callScreen.Call != null)
                        {
                            if (webviewActivity.callScreen.Call.Answered != null)
                            {
                                // Answered is treated as UTC and converted to local time for the
                                // report. Duration is added only for answered calls.
                                callInfo += "Connected at: " + TimeZoneInfo.ConvertTimeFromUtc((DateTime)webviewActivity.callScreen.Call.Answered, TimeZoneInfo.Local) + "\n";
                                callInfo += "Duration: " + webviewActivity.callScreen.Call.Duration + "\n";
                            }
                        }
                        callInfo += "Webview URL: " + WebviewActivity.GetProvisUrl() + "\n";
                        callInfo += "\n";

                        // The null-conditional calls skip stats when the activity or client is
                        // missing. The callback logs only non-empty stats, after the header text
                        // built above.
                        webviewActivity?.webRtcClient?.GetStats((string stats) =>
                        {
                            if (!string.IsNullOrEmpty(stats))
                            {
                                Logging.Info("CALL_CLOSED", callInfo + stats);
                            }
                        });
                    }

                    webviewActivity.callHandler.HandleStackEvent(SipClientHandler.SipClientEvent.CALL_CLOSED, null);
                }


            }
            catch (Exception e)
            {
                Logging.Error("Exception in JsSIPEventCall: " + e);
            }
            return false;
        }

        [Export]
        [JavascriptInterface]
        public void MakeOffer()
        {
            webviewActivity.webRtcClient.MakeOffer((global::Xam.WebRtc.Android.SessionDescription sdp, string err) => { });
        }

        [Export]
        [JavascriptInterface]
        public string GetNativeValue(string key)
        {
            Console.WriteLine("got GetNativeValue! : " + key);
            try
            {
                if (key.Equals("getSipAccount"))
                    return Preferences.Get("webrtc_account_json", "");
            }
            catch (Exception e)
            {
                Logging.Error("Exception in GetNativeValue: " + e);
            }

            return "";
        }

        /// <summary>
        /// Drops the script while the page is unloaded. Before Kitkat the script runs as a
        /// javascript: URL, and no result comes back either way.
        /// </summary>
        public void ExecuteJS(string script)
        {
            if (!webViewLoaded)
                return;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat)
                jsSIPwebview.EvaluateJavascript(script, null);
            else
                jsSIPwebview.LoadUrl("javascript:" + script);
        }

        /// <summary>
        /// Does not check webViewLoaded. Before Kitkat, or when the WebView is null, the callback
        /// is never invoked.
        /// </summary>
        public void ExecuteJSCb(string script, Action<bool> callback)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat)
                jsSIPwebview?.EvaluateJavascript(script, new JsInterfaceCallback(callback));
            else
                Console.WriteLine("Not supported");
        }
        public void ExecuteJSCb(string script, Action<string> callback)
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat)
                jsSIPwebview?.EvaluateJavascript(script, new JsInterfaceCallback(callback));
            else
                Console.WriteLine("Not supported");
        }

        /// <summary>
        /// Regex.Escape turns CR and LF into \r and \n, so the SDP fits in a one-line JavaScript
        /// string. JavaScript reads the other backslash escapes back as the plain characters.
        /// </summary>
        public void SendSessionDescription(string type, string sdp)
        {
            string script = "naSendSessionDescription(\"" + type + "\",\"" + System.Text.RegularExpressions.Regex.Escape(sdp) + "\")";
            ExecuteJS(script);
        }

        public void SetSessionDescription(string type, string sdp)
        {
            string script = "naSetSessionDescription(\"" + type + "\",\"" + System.Text.RegularExpressions.Regex.Escape(sdp) + "\")";
            ExecuteJS(script);
        }

        /// <summary>
        /// The candidate JSON is embedded unchanged in single quotes, so the page receives it as a
        /// string.
        /// </summary>
        public void SendIceCandidate(string candidateJson)
        {
            string script = "naSendIceCandidate('" + candidateJson + "')";
            ExecuteJS(script);
        }

        public void SendIceGatheringState(string state)
        {
            string script = "naIceGatheringStateChange(\"" + state + "\")";
            ExecuteJS(script);
        }

        /// <summary>
        /// Without reload an empty string is passed, which JavaScript treats as false.
        /// </summary>
        public void StartUserAgent(bool reload)
        {
            string script = "StartUserAgent(\"" + (reload ? "true" : "") + "\")";
            ExecuteJS(script);
        }

        public void Register()
        {
            string script = "Register()";
            ExecuteJS(script);
        }

        public void Unregister()
        {
            string script = "Unregister()";
            ExecuteJS(script);
        }

        /// <summary>
        /// The answer arrives asynchronously through JsInterfaceCallback in bool mode.
        /// </summary>
        public void Registered(Action<bool> callback)
        {
            string script = "Registered()";
            ExecuteJSCb(script, callback);
        }

        public void AnswerCall()
        {
            string script = "AnswerCall()";
            ExecuteJS(script);
        }

        public void HangupCall()
        {
            string script = "HangupCall()";
            ExecuteJS(script);
        }

        public void CallHasVideo(Action<bool> callback)
        {
            string script = "CallHasVideo()";
            ExecuteJSCb(script, callback);

        }

        public void CallActive(Action<bool> callback)
        {
            string script = "CallActive()";
            ExecuteJSCb(script, callback);

        }

        /// <summary>
        /// Serializing to JSON yields a quoted and escaped string literal; a null number becomes an
        /// empty string.
        /// </summary>
        public void Call(string number)
        {
            string script = "StartCall(" + JsonConvert.SerializeObject(number ?? "") + ")";
            ExecuteJS(script);
        }

        /// <summary>
        /// The flag is sent as the quoted text true or false, not as a JavaScript boolean.
        /// </summary>
        internal void SendVideoMutedMessage(bool isMuted, string channelId)
        {
            string script = "naSendVideoMutedMessage(\"" + (isMuted ? "true" : "false") + "\",\"" + channelId + "\")";
            ExecuteJS(script);
        }
    }

    /// <summary>
    /// Each constructor sets one of the two actions, and bool mode wins when it is set.
    /// </summary>
    public class JsInterfaceCallback : Object, IValueCallback
    {
        public Action<string> callbackStr;
        public Action<bool> callbackBool;

        public JsInterfaceCallback(Action<string> callback)
        {
            this.callbackStr = callback;
        }
        public JsInterfaceCallback(Action<bool> callback)
        {
            this.callbackBool = callback;
        }

        /// <summary>
        /// EvaluateJavascript hands back the result JSON-encoded. A boolean therefore arrives as
        /// the text true or false, and a string result keeps its surrounding quotes.
        /// </summary>
        public void OnReceiveValue(Object value)
        {
            if (this.callbackBool != null)
                this.callbackBool(value.ToString().Equals("true"));
            else
                this.callbackStr(value.ToString());
        }
    }
}
