// Stand-in for Android's Android.Content (+ Res, PM): contexts over the host device's folders, intents, receivers, preferences.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Host;
using Android.OS;

namespace Android.Content
{
    public enum FileCreationMode { Private = 0, WorldReadable = 1, WorldWriteable = 2, Append = 32768 }

    [Flags]
    public enum ActivityFlags
    {
        ClearTask = 0x8000, NoUserAction = 0x40000, ClearTop = 0x4000000, NewTask = 0x10000000, SingleTop = 0x20000000, NoHistory = 0x40000000
    }

    public abstract partial class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity", NotificationService = "notification", DownloadService = "download",
            LayoutInflaterService = "layout_inflater";
        public virtual Java.Lang.Object GetSystemService(string name) => Device.GetService(this, name);
        public virtual void StartActivity(Intent intent) => Device.StartActivity(this, intent, -1);
        public void StartActivity(Type type) => StartActivity(new Intent(this, type));
        public virtual void SendBroadcast(Intent intent) => Device.SendBroadcast(intent);
        /// <summary>
        /// Always gives null in this stub, whereas Android returns the current sticky broadcast
        /// that matches the filter, if there is one.
        /// </summary>
        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { Device.RegisterReceiver(receiver, filter); return null; }
        public virtual void UnregisterReceiver(BroadcastReceiver receiver) => Device.UnregisterReceiver(receiver);
        public virtual Res.AssetManager Assets => Device.Assets;
        public virtual Res.Resources Resources => Device.Resources;
        public virtual Java.IO.File GetDir(string name, FileCreationMode mode) => Dir("app_" + name);
        public virtual Java.IO.File CacheDir => Dir("cache");
        public virtual Java.IO.File ExternalCacheDir => Dir("external_cache");
        Java.IO.File Dir(string name) => new Java.IO.File(Directory.CreateDirectory(Path.Combine(Device.DataDir, name)).FullName);
        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => Device.Preferences(name);
        public string GetString(int resId) => Resources.GetString(resId);
    }

    public partial class ContextWrapper : Context { }

    public partial class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, Type type) { Type = type; }
        public Type Type { get; }
    }

    public partial class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW", ActionMain = "android.intent.action.MAIN",
            ActionSend = "android.intent.action.SEND",
            ActionGetContent = "android.intent.action.GET_CONTENT", ActionChooser = "android.intent.action.CHOOSER",
            ActionBootCompleted = "android.intent.action.BOOT_COMPLETED",
            CategoryOpenable = "android.intent.category.OPENABLE", CategoryBrowsable = "android.intent.category.BROWSABLE",
            ExtraText = "android.intent.extra.TEXT", ExtraEmail = "android.intent.extra.EMAIL",
            ExtraStream = "android.intent.extra.STREAM", ExtraIntent = "android.intent.extra.INTENT", ExtraTitle = "android.intent.extra.TITLE";

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context context, Type type) { Component = new ComponentName(context, type); }
        public Intent(Intent o)
        {
            Action = o.Action; Data = o.Data; Type = o.Type; Flags = o.Flags; Component = o.Component;
            Categories = new List<string>(o.Categories); if (o.Extras != null) Extras = new Bundle(o.Extras);
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; set; }
        public ActivityFlags Flags { get; set; }
        public ComponentName Component { get; set; }
        public Bundle Extras { get; private set; }
        public ICollection<string> Categories { get; private set; } = new List<string>();

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent AddCategory(string category) { Categories.Add(category); return this; }
        public static Intent CreateChooser(Intent target, string title) =>
            new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);

        Intent Put(string key, object v) { (Extras ??= new Bundle()).Values[key] = v; return this; }
        public Intent PutExtra(string key, string value) => Put(key, value);
        public Intent PutExtra(string key, int value) => Put(key, value);
        public Intent PutExtra(string key, long value) => Put(key, value);
        public Intent PutExtra(string key, bool value) => Put(key, value);
        public Intent PutExtra(string key, string[] value) => Put(key, value);
        public Intent PutExtra(string key, Java.Lang.Object value) => Put(key, value);
        public bool HasExtra(string key) => Extras?.ContainsKey(key) == true;
        public string GetStringExtra(string key) => Extras?.GetString(key);
        public int GetIntExtra(string key, int def) => Extras == null ? def : Extras.GetInt(key, def);
        public Java.Lang.Object GetParcelableExtra(string key) => Extras?.Get(key) as Java.Lang.Object;
        public override string ToString() => $"Intent {{ act={Action} dat={Data} typ={Type} cmp={Component?.Type.FullName} }}";
    }

    public partial class IntentFilter : Java.Lang.Object
    {
        readonly string action;
        public IntentFilter(string action) { this.action = action; }
        /// <summary>
        /// Holds only the constructor's single action, whereas Android's IntentFilter can hold
        /// several actions added later.
        /// </summary>
        public bool HasAction(string action) => this.action == action;
    }

    public abstract partial class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public partial class ActivityNotFoundException : Java.Lang.RuntimeException { }

    public partial interface IDialogInterface
    {
        void Dismiss();
        void Cancel();
    }

    public partial class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public partial interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor PutStringSet(string key, ICollection<string> value);
        ISharedPreferencesEditor Remove(string key);
        bool Commit();
        void Apply();
    }

    public partial interface ISharedPreferences
    {
        bool Contains(string key);
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        bool GetBoolean(string key, bool defValue);
        ICollection<string> GetStringSet(string key, ICollection<string> defValues);
        ISharedPreferencesEditor Edit();
    }

    // Kept in <data>/shared_prefs/<name>.xml in Android's own map format; edits are applied on Commit.
    partial class SharedPreferences : Java.Lang.Object, ISharedPreferences, ISharedPreferencesEditor
    {
        readonly string file;
        readonly Dictionary<string, object> values = new Dictionary<string, object>(), edits = new Dictionary<string, object>();
        static readonly object Removed = new object();

        internal SharedPreferences(string file)
        {
            this.file = file;
            if (!System.IO.File.Exists(file)) return;
            foreach (var e in XDocument.Load(file).Root.Elements())
            {
                string n = (string)e.Attribute("name"), v = (string)e.Attribute("value");
                values[n] = e.Name.LocalName switch
                {
                    "int" => int.Parse(v), "long" => long.Parse(v), "boolean" => bool.Parse(v),
                    "set" => e.Elements().Select(x => x.Value).ToList(), _ => e.Value
                };
            }
        }

        /// <summary>
        /// A stored value of another type yields the default here, whereas Android throws
        /// ClassCastException, e.g. GetInt on a key saved with PutString.
        /// </summary>
        T Get<T>(string key, T def) { lock (values) return values.TryGetValue(key, out var v) && v is T t ? t : def; }
        public bool Contains(string key) { lock (values) return values.ContainsKey(key); }
        public string GetString(string key, string defValue) => Get(key, defValue);
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public long GetLong(string key, long defValue) => Get(key, defValue);
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
        public ICollection<string> GetStringSet(string key, ICollection<string> defValues) => Get<ICollection<string>>(key, defValues);
        /// <summary>
        /// Returns the same object every time, so all editors share one set of pending edits.
        /// Android gives each Edit call its own editor.
        /// </summary>
        public ISharedPreferencesEditor Edit() => this;

        ISharedPreferencesEditor Put(string key, object v) { lock (values) edits[key] = v ?? Removed; return this; }
        public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
        public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
        public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
        public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
        /// <summary>
        /// Copied into a List, so duplicate strings are kept. Android copies a string set into a
        /// HashSet, which drops duplicates.
        /// </summary>
        public ISharedPreferencesEditor PutStringSet(string key, ICollection<string> value) => Put(key, value?.ToList());
        public ISharedPreferencesEditor Remove(string key) => Put(key, Removed);
        /// <summary>
        /// Writes the file synchronously here. Android's Apply updates memory at once and writes to
        /// disk in the background.
        /// </summary>
        public void Apply() => Commit();

        public bool Commit()
        {
            lock (values)
            {
                foreach (var kv in edits) if (kv.Value == Removed) values.Remove(kv.Key); else values[kv.Key] = kv.Value;
                edits.Clear();
                var map = new XElement("map", values.Select(kv => kv.Value switch
                {
                    string s => new XElement("string", new XAttribute("name", kv.Key), s),
                    List<string> l => new XElement("set", new XAttribute("name", kv.Key), l.Select(x => new XElement("string", x))),
                    _ => new XElement(kv.Value is bool ? "boolean" : kv.Value is int ? "int" : "long",
                        new XAttribute("name", kv.Key), new XAttribute("value", kv.Value.ToString().ToLowerInvariant()))
                }));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                new XDocument(map).Save(file);
            }
            // A write failure throws out of Save in this stub. Android's commit reports such a
            // failure by returning false.
            return true;
        }
    }
}

namespace Android.Content.Res
{
    public partial class AssetManager : Java.Lang.Object
    {
        readonly string dir;
        internal AssetManager(string dir) { this.dir = dir; }
        public Stream Open(string fileName) => System.IO.File.Exists(Path.Combine(dir, fileName))
            ? System.IO.File.OpenRead(Path.Combine(dir, fileName)) : throw new Java.IO.FileNotFoundException(fileName);
        public string[] List(string path) => Directory.Exists(Path.Combine(dir, path))
            ? Directory.EnumerateFileSystemEntries(Path.Combine(dir, path)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray()
            : new string[0];
    }

    public partial class Resources : Java.Lang.Object
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
        public string GetString(int id) => Device.GetResourceString(id);

        public partial class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }

    [Flags]
    public enum ConfigChanges { KeyboardHidden = 32, Orientation = 128, ScreenSize = 1024 }
}
