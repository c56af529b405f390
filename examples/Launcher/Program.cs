// The host's part: boots the stand-in host with the app, runs the commands given after the data
// folder (clip, link for a cold start), starts the activity marked MainLauncher unless a link did,
// runs the main looper, and takes the host's input from stdin, one command a line (README.md), and
// prints the scripts the app runs in its pages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Hardware;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Stubs;
using TallaLio.Android;

namespace Launcher
{
    public static class Program
    {
        /// <summary>
        /// Answers for the page's scripts, keyed by a script prefix and filled by the js command. A
        /// null value makes matching scripts get null back. When several keys are prefixes of one
        /// script, the first in the dictionary's enumeration order answers.
        /// </summary>
        private static readonly Dictionary<string, string> answers = new Dictionary<string, string>();
        /// <summary>
        /// Flipped by rotate. LayOut reads it to size the content frame at 1920x1080 when true and
        /// 1080x1920 when false.
        /// </summary>
        private static bool landscape;

        public static WebviewActivity Activity
        {
            // The cast assumes the activity registered as the launcher is a WebviewActivity.
            get { return (WebviewActivity)Host.Activities[Host.LauncherActivity]; }
        }

        public static void Main(string[] args)
        {
            // The first argument is the data folder, defaulting to .tallalio under the user
            // profile; the rest are commands run before launch. For example, args ["/tmp/d", "clip
            // abc"] give data folder /tmp/d and before ["clip abc"].
            Start(args.Length > 0 ? args[0] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tallalio"), args.Skip(1).ToArray());
            string line;
            // Input ends at end of stream or at a line that is "quit" once trimmed.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                Run(line);
            // The app's own threads (the video view's touch thread) end with the launcher.
            Environment.Exit(0);
        }

        private static void Run(string line)
        {
            try
            {
                // Each command prints exactly one answer line. An exception becomes an "error: "
                // line, so one bad command does not end the input loop.
                Console.WriteLine(Execute(line));
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + e.Message);
            }
        }

        public static void Start(string dataDir, params string[] before)
        {
            // The app blocks pool threads (ringer, stats and provisioning waits); enough of them
            // keep the rest of its work on time.
            ThreadPool.SetMinThreads(32, 32);
            Host.Install(typeof(MainActivity).Assembly, AppContext.BaseDirectory, dataDir);
            // Runs for every script a webview evaluates. It prints the script tagged sip or page
            // by which view ran it, then returns the first stored answer whose key starts the
            // script, or null when no key matches.
            WebView.PageAnswerer = (view, script) =>
            {
                Console.WriteLine((view == Activity.jsSIPwebview ? "sip" : "page") + " runs: " + script);
                lock (answers)
                    return answers.FirstOrDefault(a => script.StartsWith(a.Key)).Value;
            };
            // Start blocks until the main looper is prepared, so the commands below and every
            // RunOnMainAndWait have a looper to post to.
            var ready = new ManualResetEventSlim();
            new Thread(() =>
            {
                Looper.PrepareMainLooper();
                ready.Set();
                Looper.MainLooper.Loop(CancellationToken.None);
            }) { IsBackground = true, Name = "main" }.Start();
            ready.Wait();
            // These run before the launcher check below, so a link command that starts the
            // launcher activity keeps Host.Launch from starting it a second time.
            foreach (string command in before)
                Run(command);
            // The empty action lets the main thread run the work those commands posted before
            // Activities is checked.
            Host.RunOnMainAndWait(() => { });
            if (!Host.Activities.ContainsKey(Host.LauncherActivity))
                Host.Launch();
            // Waits the same way for the launch work, so Start returns with the activity set up.
            Host.RunOnMainAndWait(() => { });
        }

        public static string Execute(string line)
        {
            // Splits off the command word; the rest is trimmed. For example, "tap  ok" gives parts
            // ["tap", " ok"] and rest "ok".
            string[] parts = line.Trim().Split(' ', 2);
            string rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "tap":
                    return Tap(rest);
                case "back":
                    Host.RunOnMainAndWait(() => Activity.OnBackPressed());
                    return "ok";
                case "grant":
                case "deny":
                    // Answers the waiting permission prompt with grant or deny. With no prompt
                    // waiting, the reply is "no prompt".
                    return Host.AnswerPrompt(parts[0] == "grant") ? "ok" : "no prompt";
                case "page":
                case "sip":
                    string[] call = rest.Split(' ', 2);
                    var view = parts[0] == "page" ? Activity.webview : Activity.jsSIPwebview;
                    // Calls a method on the "clientapp" interface of the page view or the SIP
                    // view. For example, `page dial "12 3" x` calls dial with ["12 3", "x"]. A
                    // null result prints an empty line.
                    return Convert.ToString(view.CallInterface("clientapp", call[0], Arguments(call.Length > 1 ? call[1] : "").ToArray())) ?? "";
                case "js":
                    string[] script = rest.Split(' ', 2);
                    lock (answers)
                        answers[script[0]] = script.Length > 1 ? script[1] : null;
                    return "ok";
                case "push":
                    // "push a=1 b" delivers {a: "1", b: ""}. A repeated key throws in ToDictionary
                    // and prints as an error. The command waits for delivery to finish.
                    Push.Deliver(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(kv => kv.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv.Length > 1 ? kv[1] : "")).Wait();
                    return "ok";
                case "screen":
                    return Host.Screen(Activity);
                case "type":
                    AlertDialog shown;
                    lock (AlertDialog.Shown)
                        shown = AlertDialog.Shown.LastOrDefault(d => d.Showing);
                    var field = Views(shown?.View).OfType<EditText>().FirstOrDefault();
                    if (field == null)
                        return "no text field";
                    Host.RunOnMainAndWait(() => field.Text = rest);
                    return "ok";
                case "background":
                    Host.RunOnMainAndWait(() => Host.Background(Activity));
                    return "ok";
                case "front":
                    Host.RunOnMainAndWait(Host.Launch);
                    return "ok";
                case "link":
                    Host.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(rest)));
                    return "ok";
                case "clip":
                    var clipboard = (ClipboardManager)Application.Context.GetSystemService(Context.ClipboardService);
                    clipboard.PrimaryClip = ClipData.NewPlainText("text", rest);
                    return "ok";
                case "navigate":
                    Host.RunOnMainAndWait(() => Activity.webview.Navigate(rest));
                    return "ok";
                case "window":
                    string[] link = rest.Split(' ', 2);
                    // With one word, Type is a link anchor and Extra is that word. With two words,
                    // Type is an image inside a link, Extra is the first word and Href is the
                    // second.
                    var hit = new WebView.HitTestResult { Type = link.Length > 1 ? HitTestResult.SrcImageAnchorType : HitTestResult.SrcAnchorType, Extra = link[0], Href = link.Length > 1 ? link[1] : null };
                    Host.RunOnMainAndWait(() => Activity.webview.OpenWindow(hit));
                    return "ok";
                case "download":
                    Activity.webview.StartDownload(rest);
                    return "ok";
                case "file":
                    bool chooser = false;
                    Host.RunOnMainAndWait(() => chooser = Activity.webview.ShowFileChooser(new Chosen()));
                    // Chosen prints whatever the page later receives. False from ShowFileChooser
                    // means no chooser was shown.
                    return chooser ? "ok" : "no chooser";
                case "pick":
                    // An empty argument answers the pending request as canceled with no data. A
                    // URI answers it as Ok with that URI as the data.
                    var picked = rest == "" ? null : new Intent().SetData(Android.Net.Uri.Parse(rest));
                    return Host.AnswerActivityResult(picked == null ? Result.Canceled : Result.Ok, picked) ? "ok" : "nothing asked for a result";
                case "capture":
                    // "capture video audio" requests android.webkit.resource.VIDEO_CAPTURE and
                    // android.webkit.resource.AUDIO_CAPTURE.
                    Activity.webview.RequestPermission(rest.Split(' ').Select(r => "android.webkit.resource." + r.ToUpperInvariant() + "_CAPTURE").ToArray());
                    return "ok";
                case "token":
                    Push.NewToken(rest).Wait();
                    return "ok";
                case "bluetooth":
                    var audio = (AudioManager)Activity.GetSystemService(Context.AudioService);
                    // Locks the device list while replacing every Bluetooth SCO device. "on"
                    // leaves exactly one; any other word leaves none.
                    lock (audio.Devices)
                    {
                        audio.Devices.RemoveAll(d => d.Type == AudioDeviceType.BluetoothSco);
                        if (rest == "on")
                            audio.Devices.Add(new AudioDeviceInfo { Type = AudioDeviceType.BluetoothSco });
                    }
                    return "ok";
                case "proximity":
                    var sensors = (SensorManager)Activity.GetSystemService(Context.SensorService);
                    // Invariant culture makes "0.5" parse the same whatever the machine's locale.
                    sensors.Report(sensors.Proximity, float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture));
                    return "ok";
                case "touch":
                    // An empty argument touches the content view. An unknown id gives null, which
                    // Shown reports as "not on screen".
                    var touched = rest == "" ? Activity.ContentView : Host.Ids.TryGetValue(rest, out int touchId) ? Activity.FindViewById(touchId) : null;
                    if (!Shown(touched))
                        return "not on screen";
                    Host.RunOnMainAndWait(() =>
                    {
                        touched.DispatchTouchEvent(new MotionEvent { Action = MotionEventActions.Down });
                        touched.DispatchTouchEvent(new MotionEvent { Action = MotionEventActions.Up });
                    });
                    return "ok";
                case "drag":
                    // Expects four numbers "x1 y1 x2 y2": press at the first point, move and
                    // release at the second. Fewer numbers throw and print as an error.
                    float[] at = rest.Split(' ').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    if (Activity.ContentView != Activity.videoViewWebRtc)
                        return "no self view on screen";
                    // The self view must be laid out before its touch handler and GetX/GetY report
                    // real positions.
                    LayOut();
                    // The video view's child at index 1 is taken as the self view.
                    var self = Activity.videoViewWebRtc.GetChildAt(1);
                    Host.RunOnMainAndWait(() =>
                    {
                        self.DispatchTouchEvent(new MotionEvent { Action = MotionEventActions.Down, RawX = at[0], RawY = at[1] });
                        self.DispatchTouchEvent(new MotionEvent { Action = MotionEventActions.Move, RawX = at[2], RawY = at[3] });
                        self.DispatchTouchEvent(new MotionEvent { Action = MotionEventActions.Up, RawX = at[2], RawY = at[3] });
                    });
                    return "self view at " + self.GetX() + " " + self.GetY();
                case "rotate":
                    landscape = !landscape;
                    // The new orientation reaches the activity before the relayout at the matching
                    // screen size.
                    Host.RunOnMainAndWait(() => Activity.OnConfigurationChanged(new Configuration { Orientation = landscape ? Android.Content.Res.Orientation.Landscape : Android.Content.Res.Orientation.Portrait }));
                    LayOut();
                    return landscape ? "landscape" : "portrait";
                default:
                    return "unknown command";
            }
        }

        private static string Tap(string target)
        {
            // Targets are tried in order: a view id name, a button of a showing dialog by its
            // text, an item of the showing popup menu by its title, and then a notification as
            // "tag:id" or "tag:id:action". For example, ":5" means tag null, id 5, and
            // "call:7:Answer" taps the Answer action of tag call, id 7.
            if (Host.Ids.TryGetValue(target, out int id))
            {
                bool tapped = false;
                Host.RunOnMainAndWait(() =>
                {
                    var view = Activity.FindViewById(id);
                    // The visibility check and the click run together on the main thread. A click
                    // that PerformClick reports as not handled also answers "not on screen".
                    tapped = Shown(view) && view.PerformClick();
                });
                return tapped ? "ok" : "not on screen";
            }
            AlertDialog dialog;
            lock (AlertDialog.Shown)
                dialog = AlertDialog.Shown.LastOrDefault(d => d.Showing && d.Buttons.ContainsKey(target));
            if (dialog != null)
            {
                Host.RunOnMainAndWait(() => dialog.Tap(target));
                return "ok";
            }
            // Comparing with true treats "no popup showing" (null) as no match.
            if (PopupMenu.Showing?.Items.Any(i => i.Title == target) == true)
            {
                Host.RunOnMainAndWait(() => PopupMenu.Showing.Pick(target));
                return "ok";
            }
            string[] notification = target.Split(':', 3);
            if (notification.Length > 1 && int.TryParse(notification[1], out int nid))
            {
                var tray = (NotificationManager)Activity.GetSystemService(Android.Content.Context.NotificationService);
                tray.Tap(notification[0] == "" ? null : notification[0], nid, notification.Length > 2 ? notification[2] : null);
                return "ok";
            }
            return "nothing to tap: " + target;
        }

        /// <summary>
        /// The view is in the layout, and it and all that hold it are visible.
        /// </summary>
        private static bool Shown(View view)
        {
            if (view == null)
                return false;
            // Walks up through the parents; any view on the way that is not Visible hides the
            // whole chain.
            for (; view != null; view = view.Parent as View)
            {
                if (view.Visibility != ViewStates.Visible)
                    return false;
            }
            return true;
        }

        private static IEnumerable<View> Views(View view)
        {
            if (view == null)
                yield break;
            // Depth first, each view before its children, so the first EditText found is the one
            // highest and earliest in the tree.
            yield return view;
            for (int i = 0; i < ((view as ViewGroup)?.ChildCount ?? 0); i++)
            {
                foreach (var child in Views(((ViewGroup)view).GetChildAt(i)))
                    yield return child;
            }
        }

        /// <summary>
        /// The window lays out its content at the screen's size; a second pass takes what the
        /// first one changed.
        /// </summary>
        private static void LayOut()
        {
            Host.RunOnMainAndWait(() =>
            {
                Activity.ContentFrame.Layout(0, 0, landscape ? 1920 : 1080, landscape ? 1080 : 1920);
                Activity.ContentFrame.Layout(0, 0, landscape ? 1920 : 1080, landscape ? 1080 : 1920);
            });
        }

        /// <summary>
        /// The page's file input: prints the files it gets.
        /// </summary>
        private class Chosen : Java.Lang.Object, IValueCallback
        {
            public void OnReceiveValue(Java.Lang.Object value)
            {
                // The callback receives null when nothing was chosen. Otherwise it receives an
                // ObjectArray, whose items are printed space-separated.
                Console.WriteLine("page gets files: " + (value == null ? "none" : string.Join(" ", ((Java.Lang.ObjectArray)value).Items)));
            }
        }

        /// <summary>
        /// Arguments as the page's script passes them: JSON strings, objects and arrays, or bare
        /// words.
        /// </summary>
        private static List<string> Arguments(string text)
        {
            var args = new List<string>();
            // Works on UTF-8 bytes because BytesConsumed counts bytes, so the index stays right
            // after non-ASCII text.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            int i = 0;
            while (i < bytes.Length)
            {
                if (bytes[i] == ' ')
                {
                    i++;
                    continue;
                }
                int start = i;
                string value = null;
                // Only a token starting with a quote, brace or bracket is read as JSON. Anything
                // else runs to the next space as a bare word.
                if (bytes[i] == '"' || bytes[i] == '{' || bytes[i] == '[')
                {
                    try
                    {
                        var reader = new Utf8JsonReader(bytes.AsSpan(i));
                        reader.Read();
                        // Strings are unescaped. For an object or array, Skip moves the reader to
                        // its end and the raw JSON text is kept. For example, `"a b" {"x":1} 7`
                        // gives ["a b", "{\"x\":1}", "7"].
                        if (reader.TokenType == JsonTokenType.String)
                            value = reader.GetString();
                        reader.Skip();
                        i += (int)reader.BytesConsumed;
                    }
                    catch (JsonException)
                    {
                        // Not JSON: the rest of the line is one argument.
                        i = bytes.Length;
                    }
                }
                else
                {
                    while (i < bytes.Length && bytes[i] != ' ')
                        i++;
                }
                // A null value means a non-string JSON value or a bare word, so the raw bytes from
                // start to i are used.
                args.Add(value ?? Encoding.UTF8.GetString(bytes, start, i - start));
            }
            return args;
        }
    }
}
