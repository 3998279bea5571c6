// Stand-in for Android's Android.OS: Bundle, Build, and a Handler/Looper that run posted work at once.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    public partial class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public Bundle() { }
        public Bundle(Bundle b) { if (b != null) foreach (var kv in b.Values) Values[kv.Key] = kv.Value; }
        public bool ContainsKey(string key) => Values.ContainsKey(key);
        public bool IsEmpty => Values.Count == 0;
        public object Get(string key) => Values.TryGetValue(key, out var v) ? v : null;
        T Get<T>(string key, T def) => Values.TryGetValue(key, out var v) && v is T t ? t : def;
        public void PutString(string key, string value) => Values[key] = value;
        public void PutInt(string key, int value) => Values[key] = value;
        public void PutLong(string key, long value) => Values[key] = value;
        public void PutBoolean(string key, bool value) => Values[key] = value;
        public string GetString(string key) => Get<string>(key, null);
        public string GetString(string key, string def) => Get(key, def);
        public int GetInt(string key, int def = 0) => Get(key, def);
        public long GetLong(string key, long def = 0) => Get(key, def);
        public bool GetBoolean(string key, bool def = false) => Get(key, def);
    }

    public enum BuildVersionCodes { JellyBeanMr1 = 17, Kitkat = 19, Lollipop = 21, P = 28 }

    public static partial class Build
    {
        public static partial class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;
            public static string Release => "9";
        }
        public static string Model => "Stand-in";
    }

    public partial class Looper : Java.Lang.Object
    {
        internal static Thread UiThread;
        public static Looper MainLooper { get; } = new Looper();
        public static Looper MyLooper() => UiThread == null || Thread.CurrentThread == UiThread ? MainLooper : null;
    }

    public partial class Handler : Java.Lang.Object
    {
        readonly Action<Message> callback;
        public Handler() { }
        public Handler(Looper looper) { }
        public Handler(Action<Message> handleMessage) { callback = handleMessage; }
        /// <summary>
        /// Runs the action at once on the calling thread, unlike Android, which queues it to run
        /// later on the looper's thread.
        /// </summary>
        public bool Post(Action action) { action(); return true; }
        public virtual void HandleMessage(Message msg) => callback?.Invoke(msg);
        public void DispatchMessage(Message msg) => HandleMessage(msg);
    }

    public partial class Message : Java.Lang.Object
    {
        public int What { get; set; }
        public Java.Lang.Object Obj { get; set; }
        public Handler Target { get; set; }
        public static Message Obtain() => new Message();
        public static Message Obtain(Handler h) => new Message { Target = h };
        public static Message Obtain(Handler h, int what) => new Message { Target = h, What = what };
        /// <summary>
        /// Dispatches at once on the calling thread; Android enqueues the message for the target's
        /// looper.
        /// </summary>
        public void SendToTarget() => Target.DispatchMessage(this);
    }
}
