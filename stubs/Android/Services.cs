// Stand-in for Android's notifications, pending intents, download manager and fragments (Android.App).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Host;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public partial class Notification : Java.Lang.Object
    {
        public string Title { get; private set; }
        public string Text { get; private set; }
        public int SmallIcon { get; private set; }
        public bool AutoCancel { get; private set; }
        public PendingIntent ContentIntent { get; private set; }

        public partial class Builder : Java.Lang.Object
        {
            readonly Notification n = new Notification();
            public Builder(Context context) { }
            public Builder SetContentTitle(string title) { n.Title = title; return this; }
            public Builder SetContentText(string text) { n.Text = text; return this; }
            public Builder SetSmallIcon(int icon) { n.SmallIcon = icon; return this; }
            public Builder SetAutoCancel(bool autoCancel) { n.AutoCancel = autoCancel; return this; }
            public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
            public Notification Build() => n;
        }
    }

    public partial class NotificationManager : Java.Lang.Object
    {
        internal readonly Dictionary<int, Notification> Active = new Dictionary<int, Notification>();
        internal NotificationManager() { }
        public void Notify(int id, Notification notification) { lock (Device.Sync) Active[id] = notification; }
        public void Cancel(int id) { lock (Device.Sync) Active.Remove(id); }
        public void CancelAll() { lock (Device.Sync) Active.Clear(); }
    }

    [Flags]
    public enum PendingIntentFlags { Immutable = 0x4000000, UpdateCurrent = 0x8000000, CancelCurrent = 0x10000000, NoCreate = 0x20000000, OneShot = 0x40000000 }

    public partial class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Intent intent) { Intent = intent; }
        public Intent Intent { get; }
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent(new Intent(intent).AddFlags(ActivityFlags.NewTask));
        public void Send() => Application.Context.StartActivity(Intent);
    }

    public enum DownloadVisibility { Visible = 0, VisibleNotifyCompleted = 1, Hidden = 2, VisibleNotifyOnlyCompletion = 3 }

    public partial class DownloadManager : Java.Lang.Object
    {
        public readonly List<Request> Requests = new List<Request>();
        internal DownloadManager() { }
        /// <summary>
        /// Only records the request and nothing is downloaded, unlike Android; the id returned is
        /// the request's 1-based position in Requests.
        /// </summary>
        public long Enqueue(Request request) { lock (Device.Sync) { Requests.Add(request); return Requests.Count; } }

        public partial class Request : Java.Lang.Object
        {
            public Request(Android.Net.Uri uri) { Uri = uri; }
            public Android.Net.Uri Uri { get; }
            public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
            public string MimeType { get; private set; }
            public DownloadVisibility NotificationVisibility { get; private set; }
            public bool ScannedByMediaScanner { get; private set; }
            public Request AddRequestHeader(string header, string value) { Headers[header] = value; return this; }
            public Request SetMimeType(string mimeType) { MimeType = mimeType; return this; }
            public Request SetNotificationVisibility(DownloadVisibility visibility) { NotificationVisibility = visibility; return this; }
            public void AllowScanningByMediaScanner() => ScannedByMediaScanner = true;
        }
    }

    public partial class Fragment : Java.Lang.Object
    {
        public Activity Activity { get; internal set; }
        public Bundle Arguments { get; set; }
        public View View { get; internal set; }
        public bool IsAdded => Activity != null;
        public bool IsVisible => IsAdded && View?.Parent != null && View.Visibility == ViewStates.Visible;
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnDestroy() { }
    }

    public enum FragmentTransit { None = 0, FragmentOpen = 4097, FragmentClose = 8194, FragmentFade = 4099 }

    public partial class FragmentManager : Java.Lang.Object
    {
        readonly Activity activity;
        internal readonly List<Fragment> Added = new List<Fragment>();
        internal FragmentManager(Activity activity) { this.activity = activity; }
        // The activity's state is saved once it stops, as from Android 9 on.
        internal bool StateSaved => activity.State >= Activity.Life.Stopped;
        public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

        internal void Add(int containerId, Fragment f)
        {
            var container = activity.FindViewById<ViewGroup>(containerId);
            f.Activity = activity;
            Added.Add(f);
            f.OnCreate(f.Arguments);
            f.View = f.OnCreateView(activity.LayoutInflater, container, null);
            if (f.View != null) container.AddView(f.View);
        }

        internal void Remove(Fragment f)
        {
            if (!Added.Remove(f)) return;
            (f.View?.Parent as ViewGroup)?.RemoveView(f.View);
            f.OnDestroy();
            f.View = null; f.Activity = null;
        }
    }

    // Operations run in order when committed.
    public partial class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager fm;
        readonly List<Action> ops = new List<Action>();
        internal FragmentTransaction(FragmentManager fm) { this.fm = fm; }
        public FragmentTransaction Add(int containerViewId, Fragment fragment) { ops.Add(() => fm.Add(containerViewId, fragment)); return this; }
        public FragmentTransaction Remove(Fragment fragment) { ops.Add(() => fm.Remove(fragment)); return this; }
        /// <summary>
        /// The transit is ignored and no animation runs, unlike Android.
        /// </summary>
        public FragmentTransaction SetTransition(FragmentTransit transit) => this;
        public int Commit() => fm.StateSaved ? throw new Java.Lang.IllegalStateException("Can not perform this action after onSaveInstanceState") : CommitAllowingStateLoss();
        /// <summary>
        /// Runs the operations at once and returns 0; Android schedules the commit on the main
        /// thread and, without a back stack entry, returns a negative number.
        /// </summary>
        public int CommitAllowingStateLoss() { foreach (var op in ops) op(); ops.Clear(); return 0; }
    }
}
