// Stand-in for the Android device itself (host API, not an Android type): folders, activity stack, broadcasts, dialogs, other apps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;

namespace Android.Host
{
    public enum DialogButton { Positive = -1, Negative = -2, Neutral = -3 }

    public static partial class Device
    {
        public static readonly object Sync = new object();
        internal static string DataDir, ResDir, PackageName;
        internal static Assembly App;
        internal static Context AppContext;
        internal static AssetManager Assets;
        internal static Resources Resources = new Resources();
        static readonly Dictionary<string, SharedPreferences> prefs = new Dictionary<string, SharedPreferences>();
        static readonly Dictionary<string, object> services = new Dictionary<string, object>();
        static readonly List<(BroadcastReceiver r, IntentFilter f)> receivers = new List<(BroadcastReceiver, IntentFilter)>();
        static readonly List<Activity> stack = new List<Activity>();
        static readonly Dictionary<Intent, (Activity a, int code)> waiting = new Dictionary<Intent, (Activity, int)>();
        static Dictionary<string, Dictionary<string, int>> res;
        static bool network = true;
        internal static readonly HashSet<string> Granted = new HashSet<string>();

        public static readonly List<Intent> OtherApps = new List<Intent>();
        public static readonly List<Dialog> Dialogs = new List<Dialog>();
        public static readonly List<string> Toasts = new List<string>();

        // Starts the device afresh (tests may start it again on other folders).
        public static void Start(string assetsDir, string dataDir, Assembly app)
        {
            lock (Sync)
            {
                prefs.Clear(); services.Clear(); receivers.Clear(); stack.Clear(); waiting.Clear();
                OtherApps.Clear(); Dialogs.Clear(); Toasts.Clear(); Granted.Clear(); network = true;
            }
            App = app; DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            Assets = new AssetManager(assetsDir);
            var appDir = Path.GetDirectoryName(app.Location);
            ResDir = Path.Combine(appDir, "Resources");
            var manifest = XDocument.Load(Path.Combine(appDir, "Properties", "AndroidManifest.xml")).Root;
            PackageName = (string)manifest.Attribute("package");
            res = app.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.DeclaringType == null)?.GetNestedTypes()
                .ToDictionary(t => t.Name, t => t.GetFields().Where(f => f.IsLiteral).ToDictionary(f => f.Name, f => (int)f.GetRawConstantValue()))
                ?? new Dictionary<string, Dictionary<string, int>>();
            Android.OS.Looper.UiThread = Thread.CurrentThread;
            AppContext = new Application();
        }

        public static Activity Launch()
        {
            var t = App.GetTypes().First(x => x.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            StartActivity(AppContext, new Intent(AppContext, t).SetAction(Intent.ActionMain).AddFlags(ActivityFlags.NewTask), -1);
            return Top;
        }

        public static IReadOnlyList<Activity> Activities { get { lock (Sync) return stack.ToList(); } }
        public static Activity Top { get { lock (Sync) return stack.LastOrDefault(); } }
        // The back key: a showing dialog takes it first (cancelled if cancelable), else the top activity.
        public static void Back()
        {
            Dialog d;
            lock (Sync) d = Dialogs.LastOrDefault(x => x.IsShowing);
            if (d != null) { if (d.Cancelable) d.Cancel(); }
            else Top?.OnBackPressed();
        }

        public static bool Network
        {
            get => network;
            set { network = value; SendBroadcast(new Intent(Android.Net.ConnectivityManager.ConnectivityAction).PutExtra(Android.Net.ConnectivityManager.ExtraNoConnectivity, !value)); }
        }

        public static IReadOnlyDictionary<int, Notification> Notifications
        {
            get { lock (Sync) return new Dictionary<int, Notification>(((NotificationManager)GetService(AppContext, Context.NotificationService)).Active); }
        }

        // The user taps a notification: it goes away if auto-cancelled and its PendingIntent is sent.
        public static void TapNotification(int id)
        {
            var nm = (NotificationManager)GetService(AppContext, Context.NotificationService);
            Notification n;
            lock (Sync) n = nm.Active[id];
            if (n.AutoCancel) nm.Cancel(id);
            n.ContentIntent?.Send();
        }

        // The user picks an item of the top activity's options menu; false when it has no such item.
        public static bool SelectMenuItem(int itemId)
        {
            var top = Top;
            var item = top.OptionsMenu?.FindItem(itemId);
            if (item == null) return false;
            top.OnOptionsItemSelected(item);
            return true;
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition()) { if (DateTime.UtcNow > end) return false; Thread.Sleep(20); }
            return true;
        }

        // Resources: names and values from the app's generated Resource class; layouts, menus and strings from its folder.
        internal static int ResourceId(string kind, string name) =>
            res.TryGetValue(kind, out var m) && m.TryGetValue(name, out var v) ? v : throw new InvalidOperationException($"No resource {kind}.{name}");
        internal static string ResourceName(string kind, int id) => res.TryGetValue(kind, out var m) ? m.FirstOrDefault(kv => kv.Value == id).Key : null;
        internal static XElement ResourceXml(string folder, string kind, int id)
        {
            var name = ResourceName(kind, id) ?? throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
            var file = Directory.GetFiles(Path.Combine(ResDir, folder)).First(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
            return XDocument.Load(file).Root;
        }
        internal static string GetResourceString(int id)
        {
            if (Android.Resource.String.Names.TryGetValue(id, out var s)) return s;
            var name = ResourceName("String", id) ?? throw new Resources.NotFoundException("String resource ID #0x" + id.ToString("x"));
            // Only the unqualified values folder is read and only the \' and \n escapes are
            // undone, where Android picks qualified folders such as values-fr by configuration and
            // undoes more escapes.
            return Directory.GetFiles(Path.Combine(ResDir, "values"), "*.xml").SelectMany(f => XDocument.Load(f).Root.Elements("string"))
                .First(e => (string)e.Attribute("name") == name).Value.Replace("\\'", "'").Replace("\\n", "\n");
        }
        internal static string ResolveText(string value) =>
            value != null && value.StartsWith("@string/") ? GetResourceString(ResourceId("String", value.Substring(8))) : value;

        internal static Java.Lang.Object GetService(Context ctx, string name)
        {
            if (name == Context.LayoutInflaterService) return Android.Views.LayoutInflater.From(ctx);
            lock (Sync)
            {
                if (!services.TryGetValue(name, out var s))
                    services[name] = s = name switch
                    {
                        Context.ConnectivityService => new Android.Net.ConnectivityManager(),
                        Context.NotificationService => new NotificationManager(),
                        Context.DownloadService => new DownloadManager(),
                        _ => null
                    };
                return (Java.Lang.Object)s;
            }
        }

        internal static ISharedPreferences Preferences(string name)
        {
            lock (Sync)
                return prefs.TryGetValue(name, out var p) ? p : prefs[name] = new SharedPreferences(Path.Combine(DataDir, "shared_prefs", name + ".xml"));
        }

        // Broadcasts: registered receivers whose filter has the action, then the manifest's receivers (a new instance each).
        internal static void RegisterReceiver(BroadcastReceiver r, IntentFilter f) { lock (Sync) receivers.Add((r, f)); }
        internal static void UnregisterReceiver(BroadcastReceiver r)
        {
            lock (Sync) if (receivers.RemoveAll(x => x.r == r) == 0) throw new Java.Lang.IllegalArgumentException("Receiver not registered: " + r);
        }
        public static void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> targets;
            // Only the action is matched; the categories, data and permissions that Android also
            // checks are ignored.
            lock (Sync) targets = receivers.Where(x => x.f.HasAction(intent.Action)).Select(x => x.r).ToList();
            targets.AddRange(App.GetTypes().Where(t => t.GetCustomAttribute<BroadcastReceiverAttribute>() != null &&
                t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)))
                .Select(t => (BroadcastReceiver)Activator.CreateInstance(t)));
            // Receivers run synchronously on the caller's thread before SendBroadcast returns,
            // while Android queues delivery onto the app's main thread.
            foreach (var r in targets) r.OnReceive(AppContext, intent);
        }

        public static void AnswerOtherApp(Intent started, Result result, Intent data)
        {
            (Activity a, int code) w;
            lock (Sync) { if (!waiting.Remove(started, out w)) return; }
            // The caller was not paused or stopped when the other app started, and it gets the
            // result here with no lifecycle calls, where Android stops it and resumes it after
            // onActivityResult.
            w.a.OnActivityResult(w.code, result, data);
        }
    }
}
