using System.IO;

using Android.App;
using Android.OS;

namespace GaldaLin.TouchApp.Viewer.Android
{
    /// <summary>
    /// Opens the preview sign-up for a preview app not yet registered, else the main screen.
    /// </summary>
    [Activity(MainLauncher = true, Icon = "@drawable/icon")]
    public class LauncherActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            bool register = AppCore.IsPreviewApp && !File.Exists(Path.Combine(AppCore.DataPath, "appinfo.xml"));
            StartActivity(register ? typeof(ChoosePreviewActivity) : typeof(MainActivity));
            Finish();
        }
    }
}
