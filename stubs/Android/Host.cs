// The stand-in host: what Android itself does around an app (main looper, activity and service
// lifecycle, permission prompts, the data folder, the app's manifest, resources and assets).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Views;
using Android.Widget;

namespace Android.OS
{
    public sealed class Looper
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private int threadId;

        public static Looper MainLooper { get; private set; }

        /// <summary>
        /// Replaces any earlier main looper along with the work queued on it; Android's
        /// prepareMainLooper throws IllegalStateException when called a second time.
        /// </summary>
        public static void PrepareMainLooper()
        {
            MainLooper = new Looper { threadId = Environment.CurrentManagedThreadId };
        }

        public bool IsCurrentThread
        {
            get { return Environment.CurrentManagedThreadId == threadId; }
        }

        public void Post(Action action)
        {
            queue.Add(action);
        }

        // Runs posted work on the calling thread, which becomes the main thread, until the token
        // is cancelled.
        public void Loop(CancellationToken token)
        {
            threadId = Environment.CurrentManagedThreadId;
            try
            {
                while (queue.TryTake(out var action, Timeout.Infinite, token))
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        // An exception from posted work is printed and the loop goes on; on
                        // Android an uncaught exception on the main thread ends the app's process.
                        Console.WriteLine("Uncaught on main thread: " + e);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}

namespace Stubs
{
    /// <summary>
    /// The device the app runs on: the launcher's part of Android.
    /// </summary>
    public static class Host
    {
        public static string AppDir { get; private set; }
        public static string DataDir { get; private set; }
        public static Assembly App { get; private set; }
        public static Type LauncherActivity { get; private set; }
        public static readonly Dictionary<Type, Activity> Activities = new Dictionary<Type, Activity>();
        public static readonly Dictionary<Type, Service> Services = new Dictionary<Type, Service>();
        public static readonly List<Intent> OtherApps = new List<Intent>();
        public static readonly List<(Activity Activity, Intent Intent, int RequestCode)> ActivityResultRequests = new List<(Activity, Intent, int)>();
        public static readonly HashSet<string> Granted = new HashSet<string>();
        /// <summary>
        /// How often the user denied each permission; from the second denial on it stays denied
        /// without a prompt ("don't ask again").
        /// </summary>
        public static readonly Dictionary<string, int> Denials = new Dictionary<string, int>();
        public static (Activity Activity, string[] Permissions, int RequestCode)? PendingPrompt;
        public static readonly Dictionary<int, string> Strings = new Dictionary<int, string>();
        public static readonly Dictionary<int, string> ResourceNames = new Dictionary<int, string>();
        public static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        /// <summary>
        /// Installs the app: reads its manifest, resource ids and strings, and keeps its data in
        /// dataDir across starts.
        /// </summary>
        public static void Install(Assembly app, string appDir, string dataDir)
        {
            App = app;
            AppDir = appDir;
            DataDir = dataDir;
            string files = Path.Combine(dataDir, "files");
            Directory.CreateDirectory(files);
            Environment.SetEnvironmentVariable("HOME", files);
            // The app's Personal folder is its files folder, as on a device.
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Path.GetFullPath(files));
            XNamespace a = "http://schemas.android.com/apk/res/android";
            var manifest = XDocument.Load(Path.Combine(appDir, "Properties", "AndroidManifest.xml")).Root;
            foreach (var type in app.GetTypes())
            {
                if (type.Name == "Resource" || type.DeclaringType?.Name != "Resource")
                    continue;
                foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    int id = (int)field.GetValue(null);
                    ResourceNames[id] = type.Name.ToLowerInvariant() + "/" + field.Name;
                    if (type.Name == "Id")
                        Ids[field.Name] = id;
                }
            }
            foreach (var s in XDocument.Load(Path.Combine(appDir, "Resources", "values", "strings.xml")).Root.Elements("string"))
            {
                int id = ResourceId("string/" + (string)s.Attribute("name"));
                Strings[id] = s.Value;
            }
            var application = manifest.Element("application");
            PackageManager.Current = new PackageManager(
                (string)manifest.Attribute("package"),
                (int)manifest.Attribute(a + "versionCode"),
                (string)manifest.Attribute(a + "versionName"),
                Resolve((string)application.Attribute(a + "label")),
                ResourceId(((string)application.Attribute(a + "icon")).TrimStart('@')));
            LauncherActivity = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        }

        public static int ResourceId(string typeAndName)
        {
            return ResourceNames.FirstOrDefault(e => e.Value == typeAndName.Replace('.', '_')).Key;
        }

        private static string Resolve(string value)
        {
            return value != null && value.StartsWith("@string/") ? Strings[ResourceId(value.Substring(1))] : value;
        }

        /// <summary>
        /// Queues work for the main thread, even when called on it.
        /// </summary>
        public static void Post(Action action)
        {
            var looper = Android.OS.Looper.MainLooper;
            if (looper == null)
                action();
            else
                looper.Post(action);
        }

        public static void RunOnMain(Action action)
        {
            var looper = Android.OS.Looper.MainLooper;
            if (looper == null || looper.IsCurrentThread)
                action();
            else
                looper.Post(action);
        }

        /// <summary>
        /// Starts an activity of this app by its type, or hands the intent to another app.
        /// A running activity gets the intent through OnNewIntent (single task).
        /// </summary>
        public static void StartActivity(Intent intent)
        {
            // Only the data scheme of an ACTION_VIEW intent is matched against the IntentFilter
            // attributes; Android also matches the filter's actions, categories and the rest of
            // the data.
            string scheme = intent.Component == null && intent.Action == Intent.ActionView ? intent.Data?.ToString().Split(':')[0] : null;
            if (scheme != null)
                intent.Component = App.GetTypes().FirstOrDefault(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => Resolve(f.DataScheme) == scheme));
            if (intent.Component == null || !typeof(Activity).IsAssignableFrom(intent.Component))
            {
                lock (OtherApps)
                    OtherApps.Add(intent);
                Console.WriteLine("another app opens: " + intent.Action + " " + intent.DataString);
                return;
            }
            RunOnMain(() =>
            {
                if (Activities.TryGetValue(intent.Component, out var running))
                {
                    // Replaces the running activity's Intent and calls OnNewIntent with no OnPause
                    // first; on Android getIntent keeps returning the first intent until the
                    // activity calls setIntent, and a resumed activity is paused before
                    // onNewIntent.
                    running.Intent = intent;
                    running.IsFinishing = false;
                    running.OnNewIntent(intent);
                    running.IsResumed = true;
                    running.OnResume();
                    return;
                }
                var activity = (Activity)Activator.CreateInstance(intent.Component);
                activity.Intent = intent;
                Activities[intent.Component] = activity;
                // Goes from OnCreate straight to OnResume; Android calls onStart in between.
                activity.OnCreate(null);
                activity.IsResumed = true;
                activity.OnResume();
            });
        }

        public static void StartService(Intent intent)
        {
            RunOnMain(() =>
            {
                if (!Services.TryGetValue(intent.Component, out var service))
                {
                    service = (Service)Activator.CreateInstance(intent.Component);
                    Services[intent.Component] = service;
                    service.OnCreate();
                }
                // Every start passes flags 0 and start id 1; Android gives each start request its
                // own start id.
                service.OnStartCommand(intent, 0, 1);
            });
        }

        /// <summary>
        /// The launcher icon: starts the activity marked MainLauncher.
        /// </summary>
        public static void Launch()
        {
            var intent = new Intent(Intent.ActionMain);
            intent.Component = LauncherActivity;
            intent.AddCategory(Intent.CategoryLauncher);
            StartActivity(intent);
        }

        /// <summary>
        /// The user leaves the app (home button): the activity pauses and stops.
        /// </summary>
        public static void Background(Activity activity)
        {
            RunOnMain(() =>
            {
                activity.IsResumed = false;
                activity.OnPause();
                activity.OnStop();
            });
        }

        /// <summary>
        /// The user answers the pending permission prompt.
        /// </summary>
        public static bool AnswerPrompt(bool grant)
        {
            if (PendingPrompt == null)
                return false;
            var (activity, permissions, code) = PendingPrompt.Value;
            PendingPrompt = null;
            foreach (var p in permissions)
            {
                if (grant)
                    Granted.Add(p);
                else if (!Granted.Contains(p))
                    Denials[p] = Denials.GetValueOrDefault(p) + 1;
            }
            Answer(activity, permissions, code);
            return true;
        }

        /// <summary>
        /// The pending prompt is dismissed without an answer: the activity gets empty arrays.
        /// </summary>
        public static bool DismissPrompt()
        {
            if (PendingPrompt == null)
                return false;
            var (activity, _, code) = PendingPrompt.Value;
            PendingPrompt = null;
            Answer(activity, new string[0], code);
            return true;
        }

        /// <summary>
        /// An app's permission request: a prompt for the user, or at once when every permission
        /// is granted or denied for good.
        /// </summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int code)
        {
            if (permissions.All(p => Granted.Contains(p) || Denials.GetValueOrDefault(p) >= 2))
                Answer(activity, permissions, code);
            else
                PendingPrompt = (activity, permissions, code);
        }

        private static void Answer(Activity activity, string[] permissions, int code)
        {
            var results = permissions.Select(p => Granted.Contains(p) ? Permission.Granted : Permission.Denied).ToArray();
            RunOnMain(() => activity.OnRequestPermissionsResult(code, permissions, results));
        }

        /// <summary>
        /// The other app that StartActivityForResult opened (the file chooser) returns its result.
        /// </summary>
        public static bool AnswerActivityResult(Result result, Intent data)
        {
            (Activity Activity, Intent Intent, int RequestCode) request;
            lock (ActivityResultRequests)
            {
                if (ActivityResultRequests.Count == 0)
                    return false;
                request = ActivityResultRequests[0];
                ActivityResultRequests.RemoveAt(0);
            }
            RunOnMain(() => request.Activity.OnActivityResult(request.RequestCode, result, data));
            return true;
        }

        /// <summary>
        /// What the screen shows: the activity's view tree (id name, type, text, visibility), the
        /// dialogs, the pending prompt and the notification tray.
        /// </summary>
        public static string Screen(Activity activity)
        {
            var text = new StringBuilder();
            void Describe(View view, int depth)
            {
                text.Append(' ', depth * 2).Append(view.GetType().Name);
                string id = Ids.FirstOrDefault(e => e.Value == view.Id && view.Id != 0).Key;
                if (id != null)
                    text.Append(" #").Append(id);
                if (view.Visibility != ViewStates.Visible)
                    text.Append(" (").Append(view.Visibility.ToString().ToLowerInvariant()).Append(')');
                if (view is TextView textView && textView.Text != "")
                    text.Append(" \"").Append(textView.Text).Append('"');
                if (view is Android.Webkit.WebView web)
                    text.Append(" ").Append(web.Url ?? "(not loaded)");
                text.Append('\n');
                if (view is ViewGroup group)
                {
                    for (int i = 0; i < group.ChildCount; i++)
                        Describe(group.GetChildAt(i), depth + 1);
                }
            }
            RunOnMainAndWait(() =>
            {
                for (int i = 0; i < activity.ContentFrame.ChildCount; i++)
                    Describe(activity.ContentFrame.GetChildAt(i), 0);
            });
            lock (AlertDialog.Shown)
            {
                foreach (var dialog in AlertDialog.Shown.Where(d => d.Showing))
                {
                    text.Append("dialog: ").Append(dialog.Title).Append(": ").Append(dialog.Message).Append(" [").Append(string.Join("] [", dialog.Buttons.Keys)).Append("]\n");
                    if (dialog.View != null)
                        Describe(dialog.View, 1);
                }
            }
            if (PopupMenu.Showing != null)
                text.Append("menu: [").Append(string.Join("] [", PopupMenu.Showing.Items.Select(i => i.Title))).Append("]\n");
            if (PendingPrompt != null)
                text.Append("permission prompt: ").Append(string.Join(", ", PendingPrompt.Value.Permissions)).Append('\n');
            var tray = (NotificationManager)activity.GetSystemService(Context.NotificationService);
            lock (tray.Posted)
            {
                foreach (var n in tray.Posted)
                    text.Append("notification ").Append(n.Key.Tag).Append(':').Append(n.Key.Id).Append(' ').Append(n.Value).Append('\n');
            }
            return text.ToString();
        }

        public static void RunOnMainAndWait(Action action)
        {
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                RunOnMain(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    done.Set();
                });
                done.Wait();
                if (error != null)
                    throw error;
            }
        }

        private static readonly Dictionary<string, Dictionary<string, string>> stores = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// A key/value store kept as a JSON file in the data folder.
        /// </summary>
        public static Dictionary<string, string> Store(string name)
        {
            lock (stores)
            {
                if (!stores.TryGetValue(name, out var store))
                {
                    string file = DataDir == null ? null : Path.Combine(DataDir, name + ".json");
                    store = file != null && File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
                    stores[name] = store;
                }
                return store;
            }
        }

        public static void Save(string name)
        {
            lock (stores)
            {
                if (DataDir != null)
                    File.WriteAllText(Path.Combine(DataDir, name + ".json"), JsonSerializer.Serialize(stores[name]));
            }
        }
    }
}
