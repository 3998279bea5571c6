using System;
using System.Threading.Tasks;

using Android.App;
using Android.OS;
using Android.Preferences;

using GaldaLin.TouchApp.Viewer.Android.Webservice;

namespace GaldaLin.TouchApp.Viewer.Android
{
    /// <summary>
    /// Shown in place of the app's screens while the cloud service marks the app disabled.
    /// </summary>
    [Activity(Icon = "@drawable/icon", LaunchMode = global::Android.Content.PM.LaunchMode.SingleTop)]
    public class DisabledAppActivity : Activity
    {
        private const string TAG = "DisabledApp";

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.disabled_app);
        }

        /// <summary>
        /// Asks the server for the current app info again and takes its disabled flag; when the
        /// server cannot be asked the flag stays as it is.
        /// </summary>
        public static async Task UpdateAppInfo(Activity activity)
        {
            string email = PreferenceManager.GetDefaultSharedPreferences(activity).GetString("KEY_PREVIEW_EMAIL", null);
            try
            {
                AppInfo info = await new ApplicationView(null).GetApplicationInfoBasedOnKeyAsync(email, AppCore.CurrentAppInfo.AppID);
                AppCore.Instance.IsDisabled = info.IsDisabled;
            }
            catch (Exception ex)
            {
                TraceLog.Warn(TAG, "Could not update the app info: {0} {1}", ex.GetType().Name, ex.Message);
            }
        }
    }
}
