// Stand-in for Android's activity manager (host API): the task's activity stack, launch flags and modes, results.
using System;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Content.PM;
using static Android.App.Activity;

namespace Android.Host
{
    public static partial class Device
    {
        // Lifecycle calls hold the lock, as Android runs them one at a time on its main thread.
        internal static void StartActivity(Context from, Intent intent, int requestCode)
        {
            lock (Sync) Start(from, intent, requestCode);
        }

        static void Start(Context from, Intent intent, int requestCode)
        {
            var caller = from as Activity;
            // An implicit intent is never matched against the app's own activities: it is only
            // recorded in OtherApps, where Android resolves it through intent filters, possibly to
            // this app.
            if (intent.Component == null)
            {
                lock (Sync) { OtherApps.Add(intent); if (caller != null && requestCode >= 0) waiting[intent] = (caller, requestCode); }
                return;
            }
            var type = intent.Component.Type;
            // SingleInstance is handled like SingleTask within the one stack kept here, where
            // Android gives such an activity a task of its own.
            var mode = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode ?? LaunchMode.Multiple;
            var flags = intent.Flags;
            Activity existing;
            lock (Sync) existing = stack.LastOrDefault(a => a.GetType() == type && !a.IsFinishing);
            if (flags.HasFlag(ActivityFlags.ClearTask) && flags.HasFlag(ActivityFlags.NewTask))
            {
                foreach (var a in Activities.AsEnumerable().Reverse()) { a.IsFinishing = true; Remove(a); Destroy(a); }
            }
            else if (existing != null && (mode == LaunchMode.SingleTask || mode == LaunchMode.SingleInstance || flags.HasFlag(ActivityFlags.ClearTop)))
            {
                foreach (var a in Activities.SkipWhile(a => a != existing).Skip(1).Reverse()) { a.IsFinishing = true; Remove(a); Destroy(a); }
                if (mode != LaunchMode.Multiple || flags.HasFlag(ActivityFlags.SingleTop)) { NewIntent(existing, intent); return; }
                existing.IsFinishing = true; Remove(existing); Destroy(existing);
            }
            else if (existing != null && existing == Top && (mode == LaunchMode.SingleTop || flags.HasFlag(ActivityFlags.SingleTop)))
            {
                NewIntent(existing, intent); return;
            }
            var below = Top;
            if (below != null) Pause(below);
            Util.Log.Info("ActivityManager", "Start " + type.Name);
            var act = (Activity)Activator.CreateInstance(type);
            act.Intent = intent;
            if (caller != null && requestCode >= 0) { act.Caller = caller; act.RequestCode = requestCode; }
            lock (Sync) stack.Add(act);
            act.State = Life.Creating;
            // The saved state is always null, as this host never recreates an activity after a
            // configuration change or process death the way Android does.
            act.OnCreate(null);
            if (act.IsFinishing)
            {
                act.State = Life.Created;
                if (act.Caller != null) Deliver(act);
                Destroy(act);
            }
            else
            {
                act.State = Life.Created;
                Resume(act);
            }
            if (below == null) return;
            if (below == Top) Resume(below); else Stop(below);
        }

        internal static void Finish(Activity act)
        {
            lock (Sync) End(act);
        }

        static void End(Activity act)
        {
            if (act.IsFinishing && act.State != Life.Creating || act.State == Life.Destroyed) return;
            act.IsFinishing = true;
            if (act.State == Life.Creating) { Remove(act); return; } // StartActivity destroys it once OnCreate returns
            bool wasTop = act == Top;
            Pause(act);
            Remove(act);
            var top = Top;
            if (act.Caller != null && act.Caller != top) Deliver(act);
            if (wasTop && top != null) { if (act.Caller == top) Deliver(act); Resume(top); }
            Destroy(act);
        }

        static void Deliver(Activity act)
        {
            if (act.Caller.State != Life.Destroyed) act.Caller.OnActivityResult(act.RequestCode, act.ResultCode, act.ResultData);
            act.Caller = null;
        }

        static void Remove(Activity a) { lock (Sync) stack.Remove(a); }

        static void NewIntent(Activity a, Intent intent)
        {
            Pause(a);
            a.OnNewIntent(intent);
            Resume(a);
        }

        static void Pause(Activity a)
        {
            if (a.State == Life.Resumed) { a.State = Life.Paused; a.OnPause(); }
        }

        static void Stop(Activity a)
        {
            Pause(a);
            if (a.State == Life.Paused || a.State == Life.Started) { a.State = Life.Stopped; a.OnStop(); }
        }

        static void Resume(Activity a)
        {
            if (a.State == Life.Stopped) { a.State = Life.Created; a.OnRestart(); }
            if (a.State == Life.Created) { a.State = Life.Started; a.OnStart(); }
            if (a.State == Life.Started || a.State == Life.Paused) { a.State = Life.Resumed; a.OnResume(); }
            if (a.State != Life.Resumed || a.OptionsMenu != null) return;
            var menu = Android.Views.MenuInflater.NewMenu();
            if (a.OnCreateOptionsMenu(menu)) a.OptionsMenu = menu;
        }

        static void Destroy(Activity a)
        {
            Stop(a);
            if (a.State != Life.Destroyed) { a.State = Life.Destroyed; a.OnDestroy(); }
        }
    }
}
