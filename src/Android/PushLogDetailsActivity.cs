/*
 * Shows one push message by id, taken from the local push log store or fetched when it is not
 * stored, then marks it read and saves it. The result set after loading tells the list to refresh.
 * The link button replaces that result with one carrying the message's url and closes the screen.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace GaldaLin.TouchApp.Viewer.Android
{
    /// <summary>
    /// Shows one push message (extra "id") and marks it read; its link button hands "url" back to the
    /// list with Result.Ok.
    /// </summary>
    [Activity(ParentActivity = typeof(PushLogListActivity))]
    public class PushLogDetailsActivity : Activity
    {
        const string TAG = "PushLogDetailsActivity";
        PushLog.Logs log;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.PushLogDetails);
            FindViewById<Button>(Resource.Id.btnOpenLink).Click += OpenLinkPress;

            LoadLog(Intent.GetIntExtra("id", 0));
        }

        protected override void OnStart()
        {
            base.OnStart();
            AppCore.Analytics.SendScreenView("Message Details");
        }

        async void LoadLog(int id)
        {
            try
            {
                // The local copy is tried first, and the fetch runs only when Get returns null. A
                // thrown error leaves log null, so the screen finishes below.
                log = AppCore.PushLogDB.Get(id) ?? await AppCore.PushLogDB.FetchLogAsync(id);
            }
            catch (Exception ex)
            {
                TraceLog.Warn(TAG, "{0} getting push log {1} - {2}", ex.GetType().Name, id, ex.Message);
            }

            // IsFinishing catches the user leaving while the fetch was awaited, so no views are
            // filled for a closing activity.
            if (log == null || IsFinishing)
            {
                Finish();
                return;
            }

            FindViewById<TextView>(Resource.Id.DetailTitle).Text = log.Title;
            FindViewById<TextView>(Resource.Id.DetailMessage).Text = log.Message;
            FindViewById<TextView>(Resource.Id.DetailDate).Text = log.DateSent.ToString("g");
            // The link button is hidden when the message has no url or only whitespace.
            FindViewById<Button>(Resource.Id.btnOpenLink).Visibility = string.IsNullOrWhiteSpace(log.Url) ? ViewStates.Gone : ViewStates.Visible;

            log.IsRead = true;
            AppCore.PushLogDB.Update(log);
            // Ok without a url tells the list to reload and show the message as read.
            SetResult(Result.Ok, new Intent());
        }

        void OpenLinkPress(object sender, EventArgs e)
        {
            var data = new Intent();
            data.PutExtra("url", log.Url);
            SetResult(Result.Ok, data);
            Finish();
        }
    }
}
