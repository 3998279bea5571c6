// Stand-in for Android's Android.App: Application, Activity (lifecycle driven by the host device), attributes, Result.
using System;
using Android.Content;
using Android.Content.PM;
using Android.Host;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    public partial class Application : ContextWrapper
    {
        public static Context Context => Device.AppContext;
    }

    public partial class Activity : ContextWrapper
    {
        internal enum Life { New, Creating, Created, Started, Resumed, Paused, Stopped, Destroyed }
        internal Life State;
        internal Activity Caller;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        internal View Content;
        internal IMenu OptionsMenu;

        public Intent Intent { get; set; }
        public bool IsFinishing { get; internal set; }
        public string Title { get; set; }
        /// <summary>
        /// This stub only stores the value; on Android, setting it can rotate the screen and
        /// restart the activity.
        /// </summary>
        public ScreenOrientation RequestedOrientation { get; set; } = ScreenOrientation.Unspecified;

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnStart() { }
        protected internal virtual void OnRestart() { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnPause() { }
        protected internal virtual void OnStop() { }
        protected internal virtual void OnDestroy() { }
        protected internal virtual void OnNewIntent(Intent intent) { }
        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnBackPressed() => Finish();
        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
        public virtual bool OnTouchEvent(MotionEvent e) => false;

        public virtual void SetContentView(int layoutResId) => SetContentView(LayoutInflater.Inflate(layoutResId, null));
        public virtual void SetContentView(View view) => Content = view;
        public View FindViewById(int id) => Content?.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;

        public LayoutInflater LayoutInflater => LayoutInflater.From(this);
        public virtual MenuInflater MenuInflater => new MenuInflater(this);
        public FragmentManager FragmentManager => fragmentManager ??= new FragmentManager(this);
        FragmentManager fragmentManager;

        /// <summary>
        /// This stub runs the action at once on the calling thread. Android runs it immediately
        /// only when already on the UI thread, and otherwise posts it to the UI thread's queue.
        /// </summary>
        public void RunOnUiThread(Action action) => action();
        public virtual void Finish() => Device.Finish(this);
        public void SetResult(Result resultCode) => SetResult(resultCode, null);
        public void SetResult(Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }
        public virtual void StartActivityForResult(Intent intent, int requestCode) => Device.StartActivity(this, intent, requestCode);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ActivityAttribute : Attribute
    {
        public bool MainLauncher, HardwareAccelerated;
        public string Label, Icon;
        public LaunchMode LaunchMode;
        public ConfigChanges ConfigurationChanges;
        public Type ParentActivity;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class BroadcastReceiverAttribute : Attribute { public string Permission; }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ServiceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories;
    }
}
