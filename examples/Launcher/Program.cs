// The host's part: boots the stand-in host with the app, starts the activity marked
// MainLauncher, runs the main looper, and takes the host's input from stdin, one command a line:
// tap <view id name | dialog button | menu item | tag:id[:action] of a notification>, back,
// grant, deny, page <method> [args], sip <method> [args], js <script> <answer>,
// push key=value ..., screen, quit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Android.App;
using Android.OS;
using Android.Webkit;
using Android.Widget;
using Stubs;
using TallaLio.Android;

namespace Launcher
{
    public static class Program
    {
        private static readonly Dictionary<string, string> answers = new Dictionary<string, string>();

        public static WebviewActivity Activity
        {
            get { return (WebviewActivity)Host.Activities[Host.LauncherActivity]; }
        }

        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".tallalio"));
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Console.WriteLine(Execute(line));
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
        }

        public static void Start(string dataDir)
        {
            // The app blocks pool threads (ringer, stats and provisioning waits); enough of them
            // keep the rest of its work on time.
            ThreadPool.SetMinThreads(32, 32);
            Host.Install(typeof(MainActivity).Assembly, AppContext.BaseDirectory, dataDir);
            WebView.PageAnswerer = (view, script) =>
            {
                lock (answers)
                    return answers.FirstOrDefault(a => script.StartsWith(a.Key)).Value;
            };
            var ready = new ManualResetEventSlim();
            new Thread(() =>
            {
                Looper.PrepareMainLooper();
                ready.Set();
                Looper.MainLooper.Loop(CancellationToken.None);
            }) { IsBackground = true, Name = "main" }.Start();
            ready.Wait();
            Host.Launch();
            Host.RunOnMainAndWait(() => { });
        }

        public static string Execute(string line)
        {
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
                    return Host.AnswerPrompt(parts[0] == "grant") ? "ok" : "no prompt";
                case "page":
                case "sip":
                    string[] call = rest.Split(' ', 2);
                    var view = parts[0] == "page" ? Activity.webview : Activity.jsSIPwebview;
                    return Convert.ToString(view.CallInterface("clientapp", call[0], Arguments(call.Length > 1 ? call[1] : "").ToArray())) ?? "";
                case "js":
                    string[] script = rest.Split(' ', 2);
                    lock (answers)
                        answers[script[0]] = script.Length > 1 ? script[1] : null;
                    return "ok";
                case "push":
                    Push.Deliver(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(kv => kv.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv.Length > 1 ? kv[1] : "")).Wait();
                    return "ok";
                case "screen":
                    return Host.Screen(Activity);
                default:
                    return "unknown command";
            }
        }

        private static string Tap(string target)
        {
            if (Host.Ids.TryGetValue(target, out int id))
            {
                bool tapped = false;
                Host.RunOnMainAndWait(() => tapped = Activity.FindViewById(id)?.PerformClick() ?? false);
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
        /// Arguments as the page's script passes them: JSON strings, objects and arrays, or bare
        /// words.
        /// </summary>
        private static List<string> Arguments(string text)
        {
            var args = new List<string>();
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
                if (bytes[i] == '"' || bytes[i] == '{' || bytes[i] == '[')
                {
                    try
                    {
                        var reader = new Utf8JsonReader(bytes.AsSpan(i));
                        reader.Read();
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
                args.Add(value ?? Encoding.UTF8.GetString(bytes, start, i - start));
            }
            return args;
        }
    }
}
