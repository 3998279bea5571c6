/*
 * Connects the device to push messages. RegisterGCM asks GCM for a registration id; when it
 * arrives, OnRegistered passes it to the notification hub with tags from CurrentTags, replacing
 * any earlier hub registration of that id. RegisterAzure can be called again later to change the
 * tags, but it does nothing until GCM has registered. Each incoming message becomes a notification
 * whose tap opens MainActivity with the url and exturl extras, and then the push log is refreshed
 * and its unread count is put on the launcher badge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Android.App;
using Android.Content;

using Gcm.Client;
using ME.Leolin.Shortcutbadger;
using Microsoft.WindowsAzure.Messaging;

namespace GaldaLin.TouchApp.Viewer.Android
{
    /// <summary>
    /// GCM registration and messages: the registration id goes to the notification hub with the tags
    /// of the app's state, and each message becomes a notification that opens MainActivity.
    /// </summary>
    [Service]
    public class GcmService : GcmServiceBase
    {
        const string TAG = "GcmService";
        /// <summary>
        /// Starts from the low 24 bits of the tick count and is raised atomically for each message.
        /// Each value is both the notification id and the pending intent's request code, so a new
        /// message neither replaces an earlier notification nor overwrites its intent's extras.
        /// </summary>
        static int _notificationId = Environment.TickCount & 0xFFFFFF;

        public GcmService() : base(AppCore.BuildInfoData.GcmSenderId)
        {
        }

        public static void RegisterGCM(Context ctx)
        {
            GcmClient.CheckDevice(ctx);
            GcmClient.CheckManifest(ctx);
            // The outcome comes back later through OnRegistered or OnError, not from this call.
            GcmClient.Register(ctx, AppCore.BuildInfoData.GcmSenderId);
        }

        public static void RegisterAzure(Context ctx)
        {
            RegisterAzure(ctx, new string[0]);
        }

        public static void RegisterAzure(Context ctx, string tag)
        {
            RegisterAzure(ctx, new[] { tag });
        }

        /// <summary>
        /// Replaces the hub registration of the GCM registration id (GcmClient keeps it) with one for
        /// these tags; before GCM registered, OnRegistered does it later.
        /// </summary>
        public static void RegisterAzure(Context ctx, IEnumerable<string> tags)
        {
            string regId = GcmClient.GetRegistrationId(ctx);
            if (string.IsNullOrEmpty(regId))
            {
                TraceLog.Info(TAG, "No GCM registration yet, the hub registration waits for it");
                return;
            }

            string[] tagArray = tags.ToArray();
            var hub = new NotificationHub(AppCore.BuildInfoData.HubName, AppCore.BuildInfoData.HubConnectionString, ctx);
            // Removing every registration of the id first drops the tags of an earlier state; with
            // an empty tag list the id is registered without tags.
            hub.UnregisterAll(regId);
            hub.Register(regId, tagArray);
            TraceLog.Info(TAG, "Registered with the hub, tags: {0}", string.Join(",", tagArray));
        }

        /// <summary>
        /// Tags for the app's state: the registered preview app, the tenants to notify of a
        /// multitenant app, else none.
        /// </summary>
        static IEnumerable<string> CurrentTags()
        {
            if (AppCore.IsPreviewApp)
                return File.Exists(Path.Combine(AppCore.DataPath, "appinfo.xml")) ? new[] { "appId_" + AppCore.CurrentAppInfo.AppID } : new string[0];
            if (AppCore.IsMulti)
                return AppCore.TenantDB.NotifyList();

            return new string[0];
        }

        protected override void OnRegistered(Context context, string registrationId)
        {
            TraceLog.Info(TAG, "GCM registered: {0}", registrationId);
            RegisterAzure(context, CurrentTags());
        }

        protected override void OnUnRegistered(Context context, string registrationId)
        {
            TraceLog.Info(TAG, "GCM unregistered: {0}", registrationId);
            new NotificationHub(AppCore.BuildInfoData.HubName, AppCore.BuildInfoData.HubConnectionString, context).UnregisterAll(registrationId);
        }

        protected override void OnMessage(Context context, Intent intent)
        {
            var extras = intent.Extras;
            string title = extras?.GetString("title");
            string message = extras?.GetString("message");
            string url = extras?.GetString("url");
            bool exturl;
            // A missing or unparsable value leaves exturl false; when the intent has no extras at
            // all, every field is null.
            bool.TryParse(extras?.GetString("exturl"), out exturl);
            TraceLog.Info(TAG, "Message: {0} url:{1}", title, url);

            // MainActivity.HandlePushIntent reads these extras.
            var open = new Intent(context, typeof(MainActivity));
            open.PutExtra("url", url);
            open.PutExtra("exturl", exturl);

            int id = Interlocked.Increment(ref _notificationId);
            var pending = PendingIntent.GetActivity(context, id, open, PendingIntentFlags.UpdateCurrent);
            var notification = new Notification.Builder(context)
                .SetContentTitle(title)
                .SetContentText(message)
                .SetSmallIcon(Resource.Drawable.icon)
                .SetAutoCancel(true)
                .SetContentIntent(pending)
                .Build();
            var nmgr = (NotificationManager)context.GetSystemService(Context.NotificationService);
            nmgr.Notify(id, notification);

            // The new message reaches the local log before the unread count goes on the badge.
            try
            {
                AppCore.PushLogDB.ResetRefreshTimeout();
                // Wait blocks this handler until the refresh ends; a failure arrives wrapped,
                // which is why the log below unwraps it with GetBaseException.
                System.Threading.Tasks.Task.Run(() => AppCore.PushLogDB.RefreshDataAsync()).Wait();
            }
            catch (Exception ex)
            {
                TraceLog.Warn(TAG, "{0} refreshing push log for the badge - {1}", ex.GetBaseException().GetType().Name, ex.GetBaseException().Message);
            }
            // The badge is set even when the refresh failed, using the count the log already
            // holds.
            ShortcutBadger.ApplyCount(context, AppCore.PushLogDB.GetNewLogCount());
        }

        protected override void OnError(Context context, string errorId)
        {
            TraceLog.Error(TAG, "GCM error: {0}", errorId);
        }
    }
}
