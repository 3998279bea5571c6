// Stand-in for Google Analytics (Android.Gms.Analytics): trackers write each hit to the log and keep it.
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Util;

namespace Android.Gms.Analytics
{
    public partial class GoogleAnalytics : Java.Lang.Object
    {
        static readonly GoogleAnalytics instance = new GoogleAnalytics();

        public static GoogleAnalytics GetInstance(Context context) => instance;

        public Tracker NewTracker(string trackingId) => new Tracker(trackingId);
    }

    public partial class Tracker : Java.Lang.Object
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        // Stand-in only: every hit sent, with the tracker's values, oldest first.
        public static List<IDictionary<string, string>> Hits { get; } = new List<IDictionary<string, string>>();

        internal Tracker(string trackingId) { values["&tid"] = trackingId; }

        public void Set(string key, string value) => values[key] = value;

        public void SetScreenName(string screenName) => Set("&cd", screenName);

        /// <summary>
        /// Unlike the real tracker, which queues the hit for dispatch to Google Analytics, this
        /// stub copies the tracker's values, lets the hit's fields override them, records the
        /// result in Hits and logs it.
        /// </summary>
        public void Send(IDictionary<string, string> hit)
        {
            var sent = new Dictionary<string, string>(values);
            foreach (var kv in hit)
                sent[kv.Key] = kv.Value;
            lock (Hits)
                Hits.Add(sent);
            Log.Debug("GAv4", "Hit: " + string.Join(", ", sent.Select(kv => kv.Key.TrimStart('&') + "=" + kv.Value)));
        }
    }

    public partial class HitBuilders : Java.Lang.Object
    {
        public partial class HitBuilder : Java.Lang.Object
        {
            protected readonly Dictionary<string, string> Values = new Dictionary<string, string>();

            protected HitBuilder(string type) { Values["&t"] = type; }

            public IDictionary<string, string> Build() => new Dictionary<string, string>(Values);
        }

        public partial class ScreenViewBuilder : HitBuilder
        {
            public ScreenViewBuilder() : base("screenview") { }
        }

        public partial class EventBuilder : HitBuilder
        {
            public EventBuilder() : base("event") { }
            public EventBuilder SetCategory(string category) { Values["&ec"] = category; return this; }
            public EventBuilder SetAction(string action) { Values["&ea"] = action; return this; }
            public EventBuilder SetLabel(string label) { Values["&el"] = label; return this; }
            public EventBuilder SetValue(long value) { Values["&ev"] = value.ToString(); return this; }
        }

        public partial class ExceptionBuilder : HitBuilder
        {
            public ExceptionBuilder() : base("exception") { }
            public ExceptionBuilder SetDescription(string description) { Values["&exd"] = description; return this; }
            public ExceptionBuilder SetFatal(bool fatal) { Values["&exf"] = fatal ? "1" : "0"; return this; }
        }
    }
}
