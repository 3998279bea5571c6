/*
 * Lets the user point the viewer at a preview app by email and app id, or switch to the demo, and
 * then restarts MainActivity as a new task. Both paths first delete the cache and the stored
 * appinfo.xml. Submitting fetches the app info from the server and tries to save the splash image
 * locally for up to three seconds. It then saves the info, starts Azure push registration with an
 * appId tag in the background, and stores the entered values for next time. The demo path also
 * clears the push log and registers with no tags.
 */
using System;
using System.Diagnostics;
 
using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;
using Android.Text;
using Android.Views;
using Android.Widget;
using Activity = Android.App.Activity;

using GaldaLin.TouchApp.Viewer.Android.Webservice;

namespace GaldaLin.TouchApp.Viewer.Android
{
    /// <summary>
    /// SingleTop sends a new intent for an instance already on top to OnNewIntent instead of
    /// creating a second instance.
    /// </summary>
    [Activity(Icon = "@drawable/icon", LaunchMode = global::Android.Content.PM.LaunchMode.SingleTop)]
    public class ChoosePreviewActivity : Activity
    {
        private const string TAG                = "ChoosePreview";
        /// <summary>
        /// These keys hold the last email and app id that set up successfully. They are written
        /// only after a successful setup and read back in OnCreate.
        /// </summary>
        private const string PREF_KEY_EMAIL     = "KEY_PREVIEW_EMAIL";
        private const string PREF_KEY_APPID     = "KEY_PREVIEW_APPID";

        private Button      btnPreview;
        private Button      btnDemo;
        private EditText    txtEmail;
        private EditText    txtAppId;
        private TextView    lblStatus;
        private ProgressBar progressBar;

        /// <summary>
        /// Exists only while SetupPreviewer is awaited, and is null otherwise.
        /// </summary>
        private ProgressDialog progress;

        protected override void OnCreate (Bundle bundle)
        {
            base.OnCreate (bundle);
            SetContentView (Resource.Layout.choose_preview);

            GcmService.RegisterGCM(this);

            btnPreview  = FindViewById<Button> (Resource.Id.btnPreview);
            btnDemo     = FindViewById<Button>(Resource.Id.btnDemo);
            txtEmail    = FindViewById<EditText> (Resource.Id.txtEmail);
            txtAppId    = FindViewById<EditText> (Resource.Id.txtAppId);
            lblStatus   = FindViewById<TextView>(Resource.Id.lblStatus);
            progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);

            progressBar.Visibility = ViewStates.Gone;
            btnPreview.Click += SubmitPressed;
            btnDemo.Click += DemoPressed;

            // Must run after the views are found, because it writes into txtEmail and txtAppId.
            PrefillData();
        }

        protected override void OnDestroy ()
        {
            base.OnDestroy ();
            // Nulling the views makes SetUIEnabled a no-op if an awaited submit finishes after the
            // activity is destroyed.
            btnPreview = null;
            btnDemo = null;
            txtEmail = null;
            txtAppId = null;
            progressBar = null;
        }

        protected override void OnStart ()
        {
            base.OnStart ();
            AppCore.Analytics.SendScreenView ("Choose Preview");
        }

        void SetUIEnabled (bool enable)
        {
            if (btnPreview == null)
            {   // fix for really bad bug, order dependency issue raising events while
                // core activity is still finishing
                return;
            }

            btnPreview.Enabled = enable;
            btnDemo.Enabled = enable;
            txtEmail.Enabled = enable;
            txtAppId.Enabled = enable;
            progressBar.Visibility = ViewStates.Gone;
        }

        void SavePrefillData()
        {
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(this);
            ISharedPreferencesEditor edit = pref.Edit();
            // Values are trimmed to match what SubmitPressed sent. Apply updates the in-memory
            // preferences at once and writes to disk in the background.
            edit.PutString(PREF_KEY_EMAIL, txtEmail.Text.Trim());
            edit.PutString(PREF_KEY_APPID, txtAppId.Text.Trim());
            edit.Apply();
        }

        void PrefillData()
        {
            ISharedPreferences pref = PreferenceManager.GetDefaultSharedPreferences(this);
            // The fields are empty until a first successful setup.
            txtEmail.Text = pref.GetString(PREF_KEY_EMAIL, string.Empty);
            txtAppId.Text = pref.GetString(PREF_KEY_APPID, string.Empty);
        }

        /// <summary>
        /// The compiler drops calls to this method unless the DEEPLINK symbol is defined.
        /// </summary>
        [Conditional("DEEPLINK")]
        void LoadDeepLink(Intent intent)
        {
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            if (IsFinishing)
            {
                return;
            }
        }

        void DemoPressed (object sender, EventArgs evArgs)
        {
            AppCore.Analytics.SendEvent ("Choose Preview", "Demo");
            // Deleting the cache, appinfo.xml, push log and notifications removes any preview
            // app's data before ReloadAppInfo reads the app info again.
            Cache.Instance.Clear();

            string appInfoFile = System.IO.Path.Combine(AppCore.DataPath, "appinfo.xml");
            AppCore.FileSys.DeleteFile(appInfoFile);

            AppCore.PushLogDB.DeleteAll();
            NotificationManager nmgr = GetSystemService (Context.NotificationService) as NotificationManager;
            nmgr.CancelAll ();

            // start registration process with an empty list of tags
            System.Threading.Tasks.Task.Run(() => GcmService.RegisterAzure(this))
                .ContinueWith((t) =>
                    {
                        // t.Exception is an AggregateException, and GetBaseException unwraps it to
                        // the innermost cause for the log. The continuation runs only on failure,
                        // and the task itself is never awaited.
                        TraceLog.Error(TAG, "Exception registering with azure with no tags for demo page: {0} {1}", t.Exception.GetBaseException().GetType().Name, t.Exception.GetBaseException().Message);
                    }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);

            AppCore.ReloadAppInfo();

            Intent intent   = new Intent (this, typeof (MainActivity));
            // ClearTask with NewTask replaces the whole task, so Back does not return here.
            intent.AddFlags (ActivityFlags.ClearTask | ActivityFlags.NewTask);
            StartActivity   (intent);
        }

        /// <summary>
        /// This is async void because it is an event handler, and SetupPreviewer catches its own
        /// exceptions. Because of the else-if, only one missing field is flagged at a time: with
        /// both fields empty, only email gets an error.
        /// </summary>
        async void SubmitPressed (object sender, EventArgs evArgs)
        {
            string email = txtEmail.Text.Trim ();
            string appid = txtAppId.Text.Trim ();
            bool submit = true;

            if (string.IsNullOrWhiteSpace(email))
            {
                txtEmail.SetError("Email is required", null);
                submit = false;
            }
            else if (string.IsNullOrWhiteSpace(appid))
            {
                txtAppId.SetError("AppId is required", null);
                submit = false;
            }

            if (!submit)
            {
                return;
            }

            progress = new ProgressDialog(this);
            // A spinner that cannot be cancelled stays up until the server call and the splash
            // wait are finished.
            progress.SetCancelable(false);
            progress.SetProgressStyle(ProgressDialogStyle.Spinner);
            progress.Show();

            AppCore.Analytics.SendEvent ("Choose Preview", "Submit", appid);
            SetUIEnabled(false);
            // The await resumes on the UI thread, so the dialog and view calls that follow are
            // made from the correct thread.
            bool result = await SetupPreviewer(email, appid);
            progress.Dismiss();
            progress = null;
            SetUIEnabled(true);

            if (result)
            {
                // we were successful set up, so remove all local data
                NotificationManager nmgr = GetSystemService (Context.NotificationService) as NotificationManager;
                nmgr.CancelAll ();

                // force refresh by resetting the refresh timeout
                AppCore.PushLogDB.ResetRefreshTimeout ();

                SavePrefillData ();
                lblStatus.Text = string.Empty;

                // For a multi-tenant app, MainActivity starts only after the user presses OK on
                // the warning, through WarningOkPressed.
                if (AppCore.CurrentAppInfo.IsMultiTenant)
                {
                    AlertDialog.Builder dialog = new AlertDialog.Builder(this);
                    dialog.SetMessage("Full Multitenant support is not yet available, Contact Support").
                        SetTitle("Master App Only").
                        SetIcon(global::Android.Resource.Drawable.IcDialogAlert).
                        SetPositiveButton(global::Android.Resource.String.Ok, WarningOkPressed).
                        SetCancelable(false).
                        Show();
                }
                else
                {
                    LaunchMainActivity();
                }
            }
        }

        void WarningOkPressed (object s, DialogClickEventArgs e)
        {
            LaunchMainActivity();
        }

        void LaunchMainActivity ()
        {
            Intent i = new Intent (this, typeof (MainActivity));
            i.AddFlags (ActivityFlags.ClearTask | ActivityFlags.NewTask);
            StartActivity (i);
        }

        /// <summary>
        /// Returns true once the app info has been saved. Any exception from the server call, the
        /// splash handling or the save is logged, its message is shown in lblStatus, and false is
        /// returned. Local data is deleted before the server is contacted, so a failed attempt also
        /// leaves the cache empty.
        /// </summary>
        async System.Threading.Tasks.Task<bool> SetupPreviewer (string email, string appid)
        {
            // first clear the data as we are registering a new account
            Cache.Instance.Clear ();
            string appInfoFile = System.IO.Path.Combine (AppCore.DataPath, "appinfo.xml");
            AppCore.FileSys.DeleteFile (appInfoFile);

            // Check email (password?) with the server
            AppInfo info = new AppInfo ();
            ApplicationView view = new ApplicationView (appInfoFile);
            info.AppID = appid;
            try
            {
                info = await view.GetApplicationInfoBasedOnKeyAsync (email, appid);
                AppCore.Instance.IsDisabled = info.IsDisabled;

                System.Threading.CancellationTokenSource cancel = new System.Threading.CancellationTokenSource();
                System.Threading.Tasks.Task<string> splashTask = DownloadSplashImage(info.SplashImageURL, cancel.Token);
                // WhenAny waits at most 3000 ms but does not stop the download. Example: a
                // download finishing in 1.2 s completes splashTask; a download taking 5 s loses to
                // the delay and is cancelled in the else branch.
                System.Threading.Tasks.Task finalTask = System.Threading.Tasks.Task.WhenAny(System.Threading.Tasks.Task.Delay(3000), splashTask);
                await finalTask;

                // IsCompleted is also true for a faulted task. In that case Result rethrows, and
                // the outer catch returns false.
                if (splashTask.IsCompleted)
                {
                    // An empty path means the download failed and was logged inside
                    // DownloadSplashImage, so the remote URL is kept.
                    string path = splashTask.Result;
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        // Replaces the remote splash URL with a file-scheme URI for the saved
                        // copy, and keeps the local path in SplashImgName.
                        global::Android.Net.Uri.Builder builder = new global::Android.Net.Uri.Builder();
                        builder.Scheme("file");
                        builder.Path(path);
                        global::Android.Net.Uri uri = builder.Build();
                        info.SplashImageURL = uri.ToString();
                        info.SplashImgName = path;
                    }
                }
                else
                {
                    TraceLog.Warn(TAG, "Timedout downloading splash image to local, booting off of full url");
                    // Cancelling the token stops the copy running inside DownloadSplashImage. The
                    // remote SplashImageURL stays in info.
                    cancel.Cancel();
                }
                await AppCore.SaveAppInfo(info);
                // Example: appid "X1" registers the tag "appId_X1". Registration runs on a pool
                // thread and is not awaited, and only failures are logged.
                System.Threading.Tasks.Task.Run(() => GcmService.RegisterAzure(this, "appId_" + appid))
                    .ContinueWith((t) =>
                        {
                            TraceLog.Error(TAG, "Exception registering preview app tags with Azure\n{0}", t.Exception.GetBaseException());
                        }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);

                // Prepose new url for fresh load in webview
                HtmlPageAccessor.Instance.LastPushUrl = info.WebUrl;
                lblStatus.Text = string.Empty;

                return true;
            }
            catch (Exception ex)
            {
                TraceLog.Error (TAG, "Exception creating app or saving to disk:\n{0}", ex);
                lblStatus.Text = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Returns the OS path of the saved file, or null when a WebException or IOException is
        /// caught and logged; any other exception is rethrown. Because the Uri is built outside the
        /// try, a malformed URL throws straight to the caller.
        /// </summary>
        async System.Threading.Tasks.Task<string> DownloadSplashImage(string splashUrlstr, System.Threading.CancellationToken cancelToken = default(System.Threading.CancellationToken))
        {
            string imgLocalPath = null;

            Uri splashUrl = new Uri(splashUrlstr);
            System.Net.HttpWebRequest request = System.Net.WebRequest.CreateHttp(splashUrl);
            request.AllowAutoRedirect = true;
            request.AllowWriteStreamBuffering = true;
            request.Timeout = GaldaLin.TouchApp.Viewer.Webservice.HttpRequestHelper.READ_WRITE_TIMEOUT;
            request.ReadWriteTimeout = GaldaLin.TouchApp.Viewer.Webservice.HttpRequestHelper.READ_WRITE_TIMEOUT;
            request.Method = System.Net.WebRequestMethods.Http.Get;

            try
            {
                using System.Net.HttpWebResponse response = await request.GetResponseAsync().ConfigureAwait(false) as System.Net.HttpWebResponse;
                using System.IO.Stream stream = response.GetResponseStream();

                string ext = System.IO.Path.GetExtension(splashUrl.AbsolutePath);
                // The extension comes from the URL path, so ".../splash.png" is saved under a
                // unique name ending in ".png".
                string localName = AppCore.GetUniqueFileName(AppCore.DataPath) + ext;
                using System.IO.Stream fileStream = AppCore.FileSys.OpenOrCreateFile(localName);

                // put the copy of the data behind us
                await System.Threading.Tasks.Task.Factory.StartNew((state) =>
                    {
                        Tuple<System.IO.Stream, System.IO.Stream> args = state as Tuple<System.IO.Stream, System.IO.Stream>;
                        args.Item1.CopyToAsync(args.Item2, 81920, cancelToken).GetAwaiter().GetResult();
                    }, new Tuple<System.IO.Stream, System.IO.Stream>(stream, fileStream), cancelToken).ConfigureAwait(false);
                fileStream.Flush();
                // The OS path is taken before the stream is closed. The using declaration disposes
                // it again at the end of scope.
                imgLocalPath = AppCore.FileSys.GetOSFilePath(localName);
                fileStream.Close();
                fileStream.Dispose();

                TraceLog.Info(TAG, "Saved Splash Image to: {0}", imgLocalPath);
            }
            catch (Exception ex)
            {
                if (ex is System.Net.WebException)
                {
                    System.Net.WebException wex = ex as System.Net.WebException;
                    Uri resp = null;

                    if (wex.Response != null)
                    {
                        // After redirects, ResponseUri can differ from the requested URL, so both
                        // are logged.
                        resp = wex.Response.ResponseUri;
                    }

                    TraceLog.Error(TAG, "Web Error downloading splash img - {0} {1} req:{2} resp:{3}", wex.Status, wex.Message, splashUrl, resp);
                }
                else
                {
                    TraceLog.Error(TAG, "Error downloading/writing splash img - {0} {1}", ex.GetType().Name, ex.Message);
                    // An IOException is swallowed and null is returned. Anything else, including a
                    // cancellation exception, propagates to the awaiting task.
                    if (!(ex is System.IO.IOException))
                    {
                        throw;
                    }
                }
            }

            return imgLocalPath;
        }
    }
}
