/*
 * Hosts a main WebView and a footer WebView, together with a splash screen, a pull-down-to-refresh
 * indicator, a settings panel revealed by fling, and error and geolocation fragments. OnCreate
 * checks the app info, reads connectivity, shows the splash and calls SetupWebview to wire the
 * chrome and view clients and pick the home URL. It then loads either a push URL or the home page,
 * plus the footer. Page events from the clients drive the spinner, progress bar, splash hiding,
 * error fragment and cache updates. Touches on the WebView go through OnTouch and then to a
 * GestureDetector, whose GestureDelegator raises scroll and fling events for the refresh indicator
 * and settings panel. Shared state such as mIsOnline, hadLoadError, errorFrag and the
 * settings-hide token ties these paths together, and SetupWebview must run before the connectivity
 * receiver and LoadFooter because it creates both clients they use.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Android;
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;

using GaldaLin.TouchApp;
using GaldaLin.TouchApp.Viewer.Android.Fragments;

namespace GaldaLin.TouchApp.Viewer.Android
{
    // SingleTask means a running instance receives later launches through OnNewIntent instead of a
    // new activity being created. The listed configuration changes are handled without recreating
    // the activity, so WebView state survives rotation and keyboard changes.
    [Activity(MainLauncher = false, Icon = ("@drawable/icon"), ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.ScreenSize, HardwareAccelerated=true, LaunchMode=LaunchMode.SingleTask)]
#pragma warning disable 618
    public partial class MainActivity :
        global::Android.Support.V7.App.AppCompatActivity,
        IDownloadListener,
        IConnectivityListener,
        View.IOnTouchListener,
        IGDAppPolicyListener
    {

        private const String TAG = "MainActivity";
        private WebView htmlView;
        private FooterView footerView;
        private TextView htmlStatus;
        private ProgressBar loadingSpinner;
        private ConnectivityReceiver connReceiver;
        private ImageView refreshPullDown;
        private ProgressBar webProgress;
        private GeoLocPromptFragment geoFrag;
        private ErrorPromptFragment errorFrag;

        public string sFooterUrl;
        /// <summary>
        /// Set true by PageError and PageSSLError and cleared by every navigation helper.
        /// PageLoaded removes the error fragment only while this is false, so a load that finishes
        /// right after an error keeps the fragment on screen.
        /// </summary>
        private bool hadLoadError = false;
        /// <summary>
        /// Filled by SetupWebview from the build type and current tenant. OnCreate loads it only
        /// when the launch intent carries no push URL.
        /// </summary>
        private string sHomeUrl = String.Empty;
        private DelegatingWebChromeClient chromeClient;
        /// <summary>
        /// Starts true because the layout opens with the splash visible. showSplash and hideSplash
        /// check it so that each runs once per show/hide cycle.
        /// </summary>
        private bool showingSplash = true;

        private DelegatingWebViewClient webViewClient;
        private FooterWebViewClient footerWebViewClient;

        /// <summary>
        /// Set in OnCreate and by ConnectivityChanged. It gates push log refreshes, cache updates
        /// and the hiding of the status bar once a page loads.
        /// </summary>
        protected bool mIsOnline = false;
        /// <summary>
        /// Armed by OnScrollGesture when a pull passes _pullLimit, and consumed when the finger
        /// lifts in OnTouch, which then reloads the page.
        /// </summary>
        private bool pleaseRefresh = false;

        /// <summary>
        /// Screen Y where a pull-to-refresh began. Null means no pull is being tracked, and it goes
        /// back to null on every finger-up.
        /// </summary>
        private float? htmlScrollOffset = null;
        /// <summary>
        /// The three pull distances are fractions of screen height: on a 1920 px tall screen the
        /// limit is 480 px, the rotation threshold is 76.8 px and the start area is the top 384 px.
        /// </summary>
        private float _pullLimit;
        private float _pullLimitThreshold;
        private float _pullDownTouchArea;

        // To prevent Deadlock
        private readonly object _lock = new object();
        /// <summary>
        /// The settings panel auto-hides this many milliseconds after the most recent
        /// QueueHideSettings call.
        /// </summary>
        private const int SETTINGS_HIDE_DELAY_MS = 3000;
        /// <summary>
        /// Token source for the single pending hide timer. It is replaced on each queue call, and
        /// cancelled and disposed by CancelHideSettings, always while holding _lock.
        /// </summary>
        private CancellationTokenSource _cancelHideSettings;
        public LinearLayout settingsLayout;

        /// <summary>
        /// Minimum vertical fling velocity, in pixels per second, that opens or closes the settings
        /// panel. It is DensityDpi times 3.5, so 480 dpi gives 1680.
        /// </summary>
        private float _minFlingPixels;
        /// <summary>
        /// Both animators are created on first use in SlideHtmlView, and their end values come from
        /// the settings panel height at that moment.
        /// </summary>
        private ObjectAnimator htmlViewAnimator;
        private ObjectAnimator htmlViewAnimatorReverse;
        /// <summary>
        /// The request code records which chooser path was used, and OnActivityResult relies on it
        /// to shape the result as a Uri array or as a single Uri.
        /// </summary>
        private const int FILECHOOSER_RESULTCODE_API_21 = 5;
        private const int FILECHOOSER_RESULTCODE_API_16 = 4;
        private const int PERMISSION_REQUESTCODE_GEO = 1;
        /// <summary>
        /// Holds the page's file-input callback between launching a chooser and OnActivityResult.
        /// It is cleared after a value is delivered and whenever the chooser fails to launch.
        /// </summary>
        private IValueCallback mUploadMessage;
        /// <summary>
        /// Returned to the page when a chooser reports Ok with no data intent, then reset to null.
        /// </summary>
        private global::Android.Net.Uri mCapturedImageURI;

        private global::Android.Support.V7.Widget.Toolbar _toolBar;

        private global::Android.Views.GestureDetector _gestureDetector;
        private GestureDelegator _gestureDelegator;

        /// <summary>
        /// The order of steps matters here: the views and metrics come first, then the app info
        /// check, connectivity, splash, SetupWebview, and finally creation of the receiver that
        /// needs both web clients.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            
            SetContentView(Resource.Layout.main);

            showingSplash = true;
            // The splash timer starts at once, so the splash goes away after five seconds even if
            // no page ever finishes loading.
            queHideSplash();

            // Grab views from layout
            htmlView = FindViewById<WebView>(Resource.Id.htmlView);
            footerView = FindViewById<FooterView>(Resource.Id.footerView);
            htmlStatus = FindViewById<TextView>(Resource.Id.htmlTextStatus);
            loadingSpinner = FindViewById<ProgressBar>(Resource.Id.loadingSpinner);

            webProgress = FindViewById<ProgressBar>(Resource.Id.loadBar);
            settingsLayout = FindViewById<LinearLayout>(Resource.Id.settingsLayout);
            refreshPullDown = FindViewById<ImageView>(Resource.Id.refreshPullDown);
            FindViewById<ImageView>(Resource.Id.refreshIcon).Click += RefreshIconPress;

            _pullLimit = this.Resources.DisplayMetrics.HeightPixels * 0.25f;
            _pullLimitThreshold = this.Resources.DisplayMetrics.HeightPixels * 0.04f;
            _pullDownTouchArea = this.Resources.DisplayMetrics.HeightPixels * 0.20f;

            // DensityDpi is an enum, so it is cast to int before scaling.
            _minFlingPixels = (int)this.Resources.DisplayMetrics.DensityDpi * 3.5f;

            // The footer's height limit in dp is 20% of screen height divided by density; for
            // example, 1920 px at density 3 gives 128 dp.
            footerView.Footer_Too_High_DP = (int)(this.Resources.DisplayMetrics.HeightPixels * 0.20f / this.Resources.DisplayMetrics.Density);

            // new toolbar support
            _toolBar = FindViewById<global::Android.Support.V7.Widget.Toolbar>(Resource.Id.toolBar);
            SetSupportActionBar(_toolBar);

            // An empty title leaves the toolbar showing only the menu items.
            SupportActionBar.Title = string.Empty;

            _gestureDelegator = new GestureDelegator();
            _gestureDelegator.ScrollEvent += OnScrollGesture;
            _gestureDelegator.FlingEvent += OnFlingGesture;
            // The detector reports gestures to the delegator, which turns them into the
            // ScrollEvent and FlingEvent handlers attached just above.
            _gestureDetector = new GestureDetector(this, _gestureDelegator);

            // Starts the first countdown, so the settings panel hides on its own shortly after
            // launch.
            QueueHideSettings();

            // The activity's OnTouch sees every touch on the WebView before the detector does.
            htmlView.SetOnTouchListener(this);

            // Without app info, a dialog that cannot be dismissed is shown and setup stops here.
            // The web clients and receiver stay null, which is why later lifecycle methods check
            // CurrentAppInfo or connReceiver before doing anything.
            if (AppCore.CurrentAppInfo == null)
            {
                global::Android.Support.V7.App.AlertDialog.Builder adBuilder = new global::Android.Support.V7.App.AlertDialog.Builder(this);
                adBuilder.SetTitle("Critical Error")
                    .SetMessage("Could not read appinfo.xml file.")
                    .SetCancelable(false);
                adBuilder.Show();
                TraceLog.Error(TAG, "Could not read appinfo.xml file. Check the built apk for an appinfo.xml in the Assets folder");
                return;
            }

            // ActiveNetworkInfo is null when no network is active, which counts as offline.
            var activeNetworkInfo = ((ConnectivityManager)GetSystemService(Context.ConnectivityService)).ActiveNetworkInfo;
            if (activeNetworkInfo != null)
                this.mIsOnline = activeNetworkInfo.IsConnectedOrConnecting;
            else
                this.mIsOnline = false;

            loadSplash();
            // SetupWebview creates webViewClient and footerWebViewClient, and the receiver below
            // and LoadFooter both need those objects.
            SetupWebview();
            this.AskForLocationPermission();

            // Create the one true conn receiver
            connReceiver = new ConnectivityReceiver(mIsOnline, new IConnectivityListener[] {this, webViewClient, footerWebViewClient});

            GcmService.RegisterGCM(this);

            // A push URL takes priority over the home page. HandlePushIntent also returns false
            // after opening a URL in another app, so the home page still loads behind it.
            if (!HandlePushIntent(this.Intent))
                htmlView.LoadUrl(sHomeUrl);
            LoadFooter();
        }

        public override bool OnCreateOptionsMenu(global::Android.Views.IMenu menu)
        {
            this.MenuInflater.Inflate(Resource.Menu.actionbarmenu, menu);

            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(global::Android.Views.IMenuItem item)
        {

            // The null check on item matters because both branches read ItemId.
            if (item != null && item.ItemId == Resource.Id.reloadPage)
            {
                ReloadPage();
            }
            else if (item != null && item.ItemId == Resource.Id.menuSettings)
            {
                StartActivity(typeof(SettingsActivity));
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void OnNewIntent(Intent intent)
        {
            // With SingleTask the activity is reused, so the stored Intent is replaced to make
            // later reads of this.Intent see the newest launch.
            this.Intent = intent;
            base.OnNewIntent(intent);

            // When the app is disabled, HandleDisabled has already finished this activity, so the
            // push URL is ignored.
            if (this.IsFinishing || HandleDisabled())
                return;

            HandlePushIntent(intent);
        }

        /// <summary>
        /// Being async void, any exception thrown after the first await would have no caller to
        /// observe it, so the app-info update is wrapped in try/catch.
        /// </summary>
        protected async override void OnStart()
        {
            base.OnStart();

            // Report to analytics - if appropriate
            AppCore.Analytics.SendScreenView("Main");

            // Without app info OnCreate stopped at the critical dialog, so nothing below is set up.
            if (AppCore.CurrentAppInfo == null)
                return;

            // The wifi-needed status is shown only when offline and the app type is 1. Otherwise
            // any earlier status text is hidden.
            if (!mIsOnline && AppCore.CurrentAppInfo.AppType == 1)
                showStatusbar(Resource.String.htmlStatusInterceptWifi);
            else
                hideStatusbar();

            // if we are online but the appinfo says we should be disabled, pop disable window
            try
            {
                // Update the appinfo
                await DisabledAppActivity.UpdateAppInfo(this);

                // The freshly updated app info may mark the app disabled, and in that case the
                // disabled screen replaces this one.
                if (HandleDisabled())
                    return;
            }
            catch (Exception ex)
            {
                TraceLog.Unexpected(TAG, ex, "OnStart");
            }
        }

        /// <summary>
        /// Connectivity is read again because the receiver was unregistered while paused and may
        /// have missed changes in the meantime.
        /// </summary>
        protected async override void OnResume()
        {
            base.OnResume();

            // Update Connectivity
            if (connReceiver != null)
            {
                bool isOnline = false;
                var activeNetworkInfo = ((ConnectivityManager)GetSystemService(Context.ConnectivityService)).ActiveNetworkInfo;

                if (activeNetworkInfo != null)
                    isOnline = activeNetworkInfo.IsConnectedOrConnecting;

                connReceiver.SetNetworkAvailability(isOnline);
                // Registration here is paired with UnregisterSelf in OnPause.
                connReceiver.RegisterSelf(this);
            }

            htmlView.OnResume();
            // ResumeTimers and PauseTimers affect every WebView in the process, so they are paired
            // across OnResume and OnPause.
            htmlView.ResumeTimers();

            if (AppCore.CurrentAppInfo == null)
                return;

            // Check if we enabled page refresh on startup
            var persistence = PersistentLayer.Instance;
            // A persisted KEY_WEBVIEW_REFRESH flag requests one reload of the page and footer. It
            // is cleared first so the reload happens only once.
            if (persistence.GetBool("KEY_WEBVIEW_REFRESH", false))
            {
                persistence.Edit().PutBool("KEY_WEBVIEW_REFRESH", false).Commit();
                LoadFooter();
                htmlView.Reload();
            }

            await LoadPushLog();
        }

        protected override void OnPause()
        {
            base.OnPause();

            if (connReceiver != null)
                connReceiver.UnregisterSelf(this);

            if (htmlView != null)
            {
                htmlView.OnPause();
                htmlView.PauseTimers();
            }

        }

        protected override void OnStop()
        {
            base.OnStop();

            // A fullscreen custom view (for example, video) is closed when the activity stops, so
            // the content layout comes back on return.
            if (chromeClient != null && chromeClient.IsCustomViewShowing)
                chromeClient.OnHideCustomView();

        }

        /// <summary>
        /// The hide token is cancelled and settingsLayout is nulled so that a pending hide
        /// continuation returns early instead of touching released views.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Cancel the token
            CancelHideSettings();

            _gestureDelegator = null;
            _gestureDetector = null;

            // Cleanup event handlers
            htmlView.SetWebChromeClient(null);
            // Detaching the clients and listeners removes the WebViews' references back to this
            // activity and its handlers.
            htmlView.SetWebViewClient(null);
            htmlView.SetOnTouchListener(null);
            htmlView.SetDownloadListener(null);

            footerView.SetWebViewClient(null);
            
            chromeClient = null;
            webViewClient = null;
            connReceiver = null;

            // Nulled views make the null checks in hideStatusbar, ConnectivityChanged and the
            // policy listener return early after destruction.
            htmlView = null;
            loadingSpinner = null;
            htmlStatus = null;
            footerView = null;
            footerWebViewClient = null;
            htmlStatus = null;

            settingsLayout = null;
            refreshPullDown = null;

            webProgress = null;
            geoFrag = null;
        }

        /// <summary>
        /// Back is handled in this order: the error fragment first, then fullscreen video, then
        /// WebView history, and finally the default finish.
        /// </summary>
        public override void OnBackPressed()
        {

            if (errorFrag != null)
            {
                // With an error showing, back goes to the previous page if there is one and clears
                // the error flag so the next load can remove the fragment.
                if (htmlView.CanGoBack())
                {
                    hadLoadError = false;
                    htmlView.GoBack();
                }
                else
                    base.OnBackPressed();

                return;
            }
            else if (chromeClient.IsCustomViewShowing)
            {
                // Leaving fullscreen consumes the back press without navigating.
                chromeClient.OnHideCustomView();
                return;
            }

            if (!htmlView.CanGoBack())
            {
                base.OnBackPressed();
            }
            else
            {
                htmlView.GoBack();
            }
        }

        /// <summary>
        /// Handle result from File Choosers
        /// </summary>
        /// <param name="requestCode"></param>
        /// <param name="resultCode"></param>
        /// <param name="data"></param>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            // This could have been due to an image picked off the lockscreen
            if (this.IsFinishing || HandleDisabled())
                return;

            // Both chooser request codes share one callback field, and only the result shape
            // differs between them.
            if (requestCode == FILECHOOSER_RESULTCODE_API_21 || requestCode == FILECHOOSER_RESULTCODE_API_16)
            {
                var is_API_21 = (requestCode == FILECHOOSER_RESULTCODE_API_21);

                if (mUploadMessage == null)
                    return;

                // Example: Ok with null data on API 21 passes an array holding the captured image
                // Uri, while Ok with data on API 21 goes through ParseResult. The API 16 code
                // passes a single Uri from data.Data. Any non-Ok result passes null, which tells
                // the page the pick was cancelled.
                var result = (resultCode == Result.Ok) ? (data == null) ?
                     (is_API_21 ? (Java.Lang.Object)new global::Android.Net.Uri[] { mCapturedImageURI } : mCapturedImageURI)
                     : (is_API_21 ? (Java.Lang.Object)WebChromeClient.FileChooserParams.ParseResult((int)resultCode, data) : data.Data)
                     : null;

                // The captured image Uri is used once and then reset.
                if (resultCode == Result.Ok && data == null)
                    mCapturedImageURI = null;

                mUploadMessage.OnReceiveValue(result);
                // The callback is cleared after one delivery so a later result cannot reach a
                // stale callback.
                mUploadMessage = null;
                return;
            }

            // Any other request code that returns Ok may carry a "url" extra, which is loaded in
            // the main view.
            if (resultCode == Result.Ok)
            {
                String url = data.GetStringExtra("url");
                if (!String.IsNullOrEmpty(url))
                {
                    this.LoadUrl(url);
                }
            }

        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum]Permission[] grantResults)
        {

            // Location results need no handling here, since page geolocation is answered through
            // the geolocation prompt fragment.
            if (requestCode == PERMISSION_REQUESTCODE_GEO)
                return;

            TraceLog.Info(TAG, "Ignoring Unknown Permission Request Code:{0}", requestCode);
        }

        /// <summary>
        /// Returns true after launching the disabled screen and finishing this activity, and
        /// callers stop their own work when it does.
        /// </summary>
        private bool HandleDisabled()
        {
            // if we are disabled, pop the disable activity.
            if (AppCore.IsDisabled)
            {
                var intent = new Intent(this, typeof(DisabledAppActivity));
                // NoUserAction suppresses the user-leaving callbacks for this transition.
                intent.AddFlags(ActivityFlags.NoUserAction);
                this.StartActivity(intent);
                this.Finish();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Load the appinfo.Footer and appinfo.FooterHtmlPath
        /// </summary>
        private void LoadFooter()
        {
            // if we have a primary URL listed in the appinfo display it, we'll override this below
            String footerUri = AppCore.CurrentAppInfo.FooterBaseUri;

            TraceLog.Debug(TAG, "Loading Footer {0}", footerUri);

            // In multi-tenant mode a tenant with a non-default Id and a footer URL overrides the
            // app info footer.
            if (AppCore.IsMulti)
            {
                Tenant td = AppCore.TenantDB.CurrentTenant;
                if (td != null && td.Id != default(int) && td.FooterUrl != null)
                {
                    footerUri = td.FooterUrl;
                }
            }

            // by default hide the footer view
            footerView.Visibility = ViewStates.Gone;

            // An empty footer URI leaves the footer hidden. Otherwise it stays hidden until
            // OnFooterPageLoaded makes it visible.
            if (string.IsNullOrEmpty(footerUri))
            {
                footerView.Visibility = ViewStates.Gone;
            }
            else
            {
                // make sure to reset the footers page loaded state
                footerWebViewClient.IsLoaded = false;

                // load it
                footerView.LoadUrl(footerUri);
            }
        }

        /// <summary>
        /// A footer that fails to load is hidden, and the main page is left as it is.
        /// </summary>
        public void OnFooterError(object sender, WebViewErrorEventArgs args)
        {
            TraceLog.Warn(TAG, "Error loading footer, hiding");
            footerView.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// The push log refresh starts before the cache update and is awaited after it, so the two
        /// run at the same time.
        /// </summary>
        public async void OnFooterPageLoaded(object sender, WebViewLoadedEventArgs args)
        {
            TraceLog.Debug(TAG, "Footer loaded");
            footerView.Visibility = ViewStates.Visible;

            var push_task = LoadPushLog();

            // Push Any cache requests back to server
            if (mIsOnline && args.CacheRequest != null && args.CacheRequest.Count > 0)
            {
                await UpdateCache(args.CacheRequest);
            }

            await push_task;
        }

        /// <summary>
        /// Refreshes the push log only while online, passing 30 to RefreshDataAsync. Failures are
        /// logged rather than thrown, so the badge update below still runs with the cached count.
        /// </summary>
        public async Task LoadPushLog()
        {
            var pushLogDB = AppCore.PushLogDB;

            if (mIsOnline)
            {
                try
                {
                    await pushLogDB.RefreshDataAsync(30);
                }
                catch (AggregateException ex)
                {
                    TraceLog.Error(TAG, "Exception Getting PushLog data: {0} {1}", ex.GetBaseException().GetType().Name, ex.GetBaseException().Message);
                }
                catch (WebException ex)
                {
                    TraceLog.Warn(TAG, "{0} while refreshing push log data - {1}", ex.GetType().Name, ex.Message);
                }
                catch (Exception ex)
                {
                    TraceLog.Error(TAG, "Exception Getting PushLog data: {0} {1}", ex.GetType().Name, ex.Message);
                }
            }

            //Update counter
            if (!this.IsFinishing && footerWebViewClient.IsLoaded)
            {
                // The new-entry count is sent to the footer page's showCounter function only once
                // that page has finished loading, because the function would not exist earlier.
                var logCount = pushLogDB.GetNewLogCount();

                // EvaluateJavascript appeared in KitKat, so older releases run the script through
                // a javascript: URL instead.
                if (global::Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.Kitkat)
                    footerView.LoadUrl(string.Format("javascript:showCounter('{0}')", logCount));
                else
                    footerView.EvaluateJavascript(string.Format("showCounter('{0}')", logCount), null);
            }
        }

        /// <summary>
        /// Move events start pull tracking and Up events finish it. Every event is then passed to
        /// the gesture detector, which drives OnScrollGesture and OnFlingGesture.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            // Check for Dump pull down page
            switch(e.Action)
            {
			// A pull starts only when the page is scrolled to the very top, no pull is already
			// tracked, and the finger is within the top 20% of the screen.
			case MotionEventActions.Move:
                {
                    float y = e.GetY();
                    // if htmlview is scrolled top and we are not already tracking a scroll init
                    // and the users finger is near the top of the screen
					if (!htmlScrollOffset.HasValue && htmlView.ScrollY == 0 && y < _pullDownTouchArea)
					{
						htmlScrollOffset = y;
					}
                }
                break;
			case MotionEventActions.Up:
				{
                    // Lifting the finger always hides the indicator, whether or not a refresh was
                    // armed.
                    refreshPullDown.Alpha = 0;

                    // pleaseRefresh is reset after the reload so the next touch starts unarmed.
                    if (pleaseRefresh)
                    {
                        ReloadPage();
                        pleaseRefresh = false;
                    }

                    // assume we want to unhang the settings view
                    QueueHideSettings();

                    // Clearing the offset lets the next Move begin a new pull.
                    htmlScrollOffset = null;
                }
                break;
            }

            // The detector's result is returned when it handled the event. Otherwise the
            // activity's own touch handling decides.
            return _gestureDetector.OnTouchEvent(e) || base.OnTouchEvent(e);
        }

        /// <summary>
        /// Screen Y grows downward, so a positive VelocityY is a downward fling that opens the
        /// settings panel, and a fast upward fling closes it.
        /// </summary>
        private void OnFlingGesture(object sender, GestureDetector.FlingEventArgs e)
        {
            if (e.VelocityY > _minFlingPixels)
            {
                // The WebView slides down only when the panel was hidden, which avoids replaying
                // the animation.
                if (settingsLayout.Visibility != ViewStates.Visible)
                    SlideHtmlView(true);

                settingsLayout.Visibility = ViewStates.Visible;
                QueueHideSettings();
            }
            else if (e.VelocityY < -_minFlingPixels)
            {
                // A positive TranslationY means the WebView is still pushed down under the panel,
                // so it slides back.
                if (htmlView.TranslationY > 0)
                    SlideHtmlView(false);

                settingsLayout.Visibility = ViewStates.Gone;
                // The panel is already hidden, so any pending auto-hide is dropped.
                CancelHideSettings();
            }
        }

        /// <summary>
        /// Compares the current absolute Y with the pull start to size the indicator, and does
        /// nothing unless OnTouch has recorded a start.
        /// </summary>
        private void OnScrollGesture(object sender, GestureDetector.ScrollEventArgs e)
        {
            float y = e.E2.GetAxisValue(Axis.Y);

			if (htmlScrollOffset.HasValue)
			{
                // The settings panel must not auto-hide while a pull is in progress.
                CancelHideSettings();

				// If the scroll value is negative, the user is scrolling down.
				if (y > htmlScrollOffset) {
                    // at this threshold we show cyan/blue, indicating ready for refresh
					float adjustedScroll = y - htmlScrollOffset.Value;
					// Alpha rises by 1 per 100 px after a 10 px dead zone. For example, a 60 px
					// pull gives 0.5, and pulls beyond 110 px go above 1.
					var adjusted_alpha = (adjustedScroll - 10) / 100;
					refreshPullDown.Alpha = adjusted_alpha;
                    // Past _pullLimit (480 px on a 1920 px screen) the icon turns blue and a
                    // refresh is armed. Below that the icon follows the finger and nothing is
                    // armed.
                    if (adjustedScroll > _pullLimit) {
                        refreshPullDown.SetColorFilter(global::Android.Graphics.Color.Blue, global::Android.Graphics.PorterDuff.Mode.SrcIn);
                        pleaseRefresh = true;
                    } else {
                        refreshPullDown.SetColorFilter(global::Android.Graphics.Color.Transparent);
                        // Rotation begins after the threshold. With a 76.8 px threshold, a 200 px
                        // pull rotates the icon by 123.2 degrees.
                        refreshPullDown.Rotation = adjustedScroll > _pullLimitThreshold ? (adjustedScroll - _pullLimitThreshold) : 0;
                        refreshPullDown.TranslationY = adjustedScroll;
                        pleaseRefresh = false;
                    }
				} else {
					// Moving back above the start point hides the indicator and disarms the
					// refresh.
					refreshPullDown.Alpha = 0;
                    pleaseRefresh = false;
                }
			}
        }

        /// <summary>
        /// Monitor locks are re-entrant, so QueueHideSettings can call this while already holding
        /// _lock.
        /// </summary>
        private void CancelHideSettings()
        {
            lock(_lock)
            {
                if (_cancelHideSettings != null)
                {
                    // cancel
                    _cancelHideSettings.Cancel();

                    // dispose
                    _cancelHideSettings.Dispose();
                    // Clearing the field prevents a second Cancel or Dispose on the same source.
                    _cancelHideSettings = null;
                }
            }
        }

        /// <summary>
        /// Restarts the auto-hide countdown: any earlier timer is cancelled, and a new delay hides
        /// the panel and slides the WebView back unless it has been cancelled first.
        /// </summary>
        private void QueueHideSettings()
        {
            CancellationToken token;

            lock (_lock)
            {
                // After OnDestroy nulls settingsLayout, no new timer is started.
                if (settingsLayout == null) // timer has cleaned up
                    return;
                else
                {
                    // cancel any single action tokens
                    CancelHideSettings();

                    _cancelHideSettings = new CancellationTokenSource();
                    // The token is taken inside the lock so this delay is tied to the source just
                    // created, even if another call replaces the field straight afterwards.
                    token = _cancelHideSettings.Token;
                }
            }

            // A cancelled delay ends as Canceled, so OnlyOnRanToCompletion together with the token
            // means a superseded timer never reaches the UI code.
            Task.Delay(SETTINGS_HIDE_DELAY_MS, token).ContinueWith(t => {

                // The check runs here and again on the UI thread, because OnDestroy can run
                // between the two.
                if (settingsLayout == null) { 
                    return; // this timer has cleaned up
                }
                this.RunOnUiThread(() => {

                    // This timer has cleaned up already
                    if (settingsLayout == null)
                        return;

                    // if the error fragment is shown do not remove the fragment
                    if (errorFrag != null && errorFrag.IsVisible) {
                        // While an error fragment is visible the panel stays open, since it was
                        // opened together with the error.
                        return;
                    }

                    settingsLayout.Visibility = ViewStates.Gone;
                    
                    if (htmlView.TranslationY > 0)
                        SlideHtmlView(false);
                });

            }, token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Current);
        }

        /// <summary>
        /// The animators are built once, and both use the settings height measured on this first
        /// call as their travel distance.
        /// </summary>
        private void SlideHtmlView(bool GoToVisible)
        {
            if (htmlViewAnimator == null || htmlViewAnimatorReverse == null)
            {
                int settingsheight = settingsLayout.Height;
                htmlViewAnimator = ObjectAnimator.OfFloat(htmlView, "translationY", 0, settingsheight);
                htmlViewAnimatorReverse = ObjectAnimator.OfFloat(htmlView, "translationY", settingsheight, 0);

                // Both directions animate over 400 ms.
                htmlViewAnimator.SetDuration(400);
                htmlViewAnimatorReverse.SetDuration(400);
            }

            if (GoToVisible)
                htmlViewAnimator.Start();
            else
                htmlViewAnimatorReverse.Start();
        }

        private void RefreshIconPress(object sender, EventArgs e)
        {
            ReloadPage();
        }

        /// <summary>
        /// Returns at once if both location permissions are granted. Otherwise it either shows an
        /// explanation dialog first or requests the permissions directly.
        /// </summary>
        private void AskForLocationPermission(bool showRational=true)
        {
            if (this.IsFinishing)
                return;

            if ((global::Android.Support.V4.Content.ContextCompat.CheckSelfPermission(this, Manifest.Permission.AccessCoarseLocation) == Permission.Granted) 
                && (global::Android.Support.V4.Content.ContextCompat.CheckSelfPermission(this, Manifest.Permission.AccessFineLocation) == Permission.Granted))
            {
                // if we are already granted permission, skip asking again
                return;
            }

            // The dialog's OK button calls back with showRational false, so the second pass goes
            // straight to the system request.
            if(showRational)
            {
                if(global::Android.Support.V4.App.ActivityCompat.ShouldShowRequestPermissionRationale(this, Manifest.Permission.AccessFineLocation) ||
                   global::Android.Support.V4.App.ActivityCompat.ShouldShowRequestPermissionRationale(this, Manifest.Permission.AccessCoarseLocation))
                {
                    // we need a rationale, we shouldnt go here, but in case we do make the prompt show the right message directing them to settings
                    global::Android.Support.V7.App.AlertDialog.Builder adBuilder = new global::Android.Support.V7.App.AlertDialog.Builder(this);
                    adBuilder.SetTitle("Location Permission")
                        .SetMessage("If provided, your location may be used for localized notifications. Location is never shared, and only used to check if you are within range of a targeted area.")
                        .SetPositiveButton(global::Android.Resource.String.Ok, (s,e) => { AskForLocationPermission(false); })
                        .SetCancelable(false);
                    adBuilder.Show();

                    return;
                }
            }

			// Both permissions are requested together under PERMISSION_REQUESTCODE_GEO, whose
			// result OnRequestPermissionsResult ignores.
			global::Android.Support.V4.App.ActivityCompat.RequestPermissions(this, new string[]{global::Android.Manifest.Permission.AccessFineLocation, global::Android.Manifest.Permission.AccessCoarseLocation}, PERMISSION_REQUESTCODE_GEO);
	    }

        /// <summary>
        /// Reload the current page ('Pull down to Refresh') by clearing the cache
        /// </summary>
        public void ReloadPage()
        {
            webViewClient.HardRefresh = true; // throw a flag in there so the page doesnt try
            htmlView.Reload();
            // Clearing the error flag lets the reload's PageLoaded remove any error fragment.
            hadLoadError = false;

            // The footer reloads too, which resets its loaded state and refreshes the push
            // counter.
            LoadFooter(); // reload the footer
        }

        /// <summary>
        /// Send the WebView back (probably after load error)
        /// </summary>
        public void GoBack()
        {
            // Clearing the flag before navigating lets the next successful load dismiss the error
            // fragment.
            hadLoadError = false;
            htmlView.GoBack();
        }

        /// <summary>
        /// called by errorfragment, tries to load a url
        /// </summary>
        /// <param name="url"></param>
        public void LoadUrl(string url)
        {
            // Used by the error fragment, push intents and activity results, so each of them
            // clears the error state the same way.
            hadLoadError = false;
            htmlView.LoadUrl(url);
        }

        /// <summary>
        ///  Call func from activity only fragment
        /// </summary>
        public void LoadHomePage()
        {
            // USER is connected and trying to reconnect -
            string url = AppCore.CurrentAppInfo.WebUrl;
            // The URL is chosen the same way as in SetupWebview for non-Simple builds: the tenant
            // URL when one is set, otherwise the app info WebUrl.
            if (AppCore.IsMulti)
            {
                Tenant td = AppCore.TenantDB.CurrentTenant;
                if (td != null && !String.IsNullOrWhiteSpace(td.Url))
                {
                    url = td.Url;
                }
            }

            LoadUrl(url);
        }


        /// <summary>
        /// Handles a url if sent from push, return false there wasn't a push url
        /// </summary>
        /// <param name="intent"></param>
        /// <returns></returns>
        private bool HandlePushIntent(Intent intent)
        {
            // Returns true only when the URL is loaded in the main view. A missing intent, extras
            // or URL, or an external open, all return false.
            if (intent == null)
                return false;

            var extras = intent.Extras;

            if (extras == null || extras.IsEmpty)
                return false;

            var url = extras.GetString("url", null);

            if (string.IsNullOrWhiteSpace(url))
                return false;

            // exturl asks for the URL to open outside the app.
            var openExternal = extras.GetBoolean("exturl", false);

            // This policy forces push URLs to open in the app.
            if(GDHelper.AppPolicy.DisablePushUrlOpenBrowser) {
                openExternal = false;
            }

            if (openExternal)
            {
                // When HandleLink takes the URL, false is still returned so the caller loads the
                // home page.
                if (GDHelper.HandleLink(this, url))
                    return false;
                try
                {
                    // Opening in another app can fail when no activity handles the URL. The
                    // failure is logged, and false lets the caller load the home page.
                    this.StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(url)));
                }
                catch(ActivityNotFoundException)
                {
                    TraceLog.Warn(TAG, "Unable to open push url: {0} in a another app", url);
                }

                return false;
            }
            else
            {
                this.LoadUrl(url);
            }

            return true;
        }

        /// <summary>
        /// Interacts with the embedded web browser, sets allowed operations.
        /// </summary>
        protected void SetupWebview()
        {
            // Every setting below comes from the app info, so this must run after the null check
            // in OnCreate.
            var info = AppCore.CurrentAppInfo;

            htmlView.SetDownloadListener(this);

            htmlView.Settings.JavaScriptEnabled = true;
            // Zoom support, pinch controls and the on-screen zoom buttons are each set from the
            // app info flags.
            htmlView.Settings.SetSupportZoom(info.EnableZoom);
            htmlView.Settings.BuiltInZoomControls = info.EnableZoom;
            htmlView.Settings.DisplayZoomControls = info.EnableZoomUI;
            htmlView.Settings.UseWideViewPort = true;
            // New windows are allowed only when the policy permits. The policy listener updates
            // this setting when the policy changes.
            htmlView.Settings.SetSupportMultipleWindows(!GDHelper.AppPolicy.DisableOpenNewWindow);

            if (!String.IsNullOrWhiteSpace(info.UserAgent))
                htmlView.Settings.UserAgentString = info.UserAgent;

            htmlView.Settings.DomStorageEnabled = true;
            htmlView.Settings.SetAppCacheEnabled(true);
            // The app cache and database each get a private directory under the app's data folder.
            htmlView.Settings.SetAppCachePath(GetDir("js_appcache", FileCreationMode.Private).AbsolutePath);

            htmlView.Settings.DatabaseEnabled = true;
            // DatabasePath is set only before KitKat.
            if (global::Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.Kitkat)
                htmlView.Settings.DatabasePath = GetDir("webdb", FileCreationMode.Private).AbsolutePath;

            // Setup Chrome Client
            var wvFrame = FindViewById<FrameLayout>(Resource.Id.htmlViewFrame);
            // The chrome client receives the frame that holds the WebView, for showing fullscreen
            // custom views.
            chromeClient = new DelegatingWebChromeClient(wvFrame);
            chromeClient.CustomViewShown += CustomViewShown;
            chromeClient.CustomViewHidden += CustomViewHidden;
            chromeClient.OnCreateWindowCallback = CreateNewWindow;
            chromeClient.OpenFileChooserCallBack = OpenFileChooser;
            // Two chooser callbacks are wired: OpenFileChooser uses the API 16 request code and
            // ShowFileChooser uses the API 21 request code.
            chromeClient.OnFileChooserCallBack = ShowFileChooser;
            chromeClient.ProgressChanged += ProgressChanged;

            htmlView.Settings.SetGeolocationEnabled(true);
            htmlView.Settings.SetGeolocationDatabasePath(GetDir("geolocation", FileCreationMode.Private).AbsolutePath);
            chromeClient.GeolocationPermissionsShowPrompt = ShowGeolocationPrompt;
            // Page geolocation requests are answered through GeoLocPromptFragment, which is shown
            // and removed by these two handlers.
            chromeClient.GeolocationPermissionsHidePrompt = HideGeolocationPrompt;
            htmlView.SetWebChromeClient(chromeClient);

            // Setup Custom View Client
            webViewClient = new InterceptingWebClient(this.mIsOnline);

            // A Simple build loads the bundled demo page. Every other build uses the tenant URL or
            // the app info WebUrl.
            switch(info.Build)
            {
            case AppInfo.BuildType.Simple:
                sHomeUrl = "file:///android_asset/Demo/home.html";
                break;

            default:
                if (AppCore.IsMulti)
                {
                    Tenant td = AppCore.TenantDB.CurrentTenant;
                    if (td != null && !String.IsNullOrWhiteSpace(td.Url))
                    {
                        sHomeUrl = td.Url;
                    }
                    else
                    {
                        sHomeUrl = info.WebUrl;
                    }
                }
                else
                {
                    sHomeUrl = info.WebUrl;
                }
                break;
            }

            // Set Orientation
            switch (info.Orientation)
            {
                // Only "landscape" and "portrait" lock the orientation. Any other value leaves it
                // unchanged.
                case "landscape":
                    RequestedOrientation = ScreenOrientation.Landscape;
                    break;

                case "portrait":
                    RequestedOrientation = ScreenOrientation.Portrait;
                    break;
            }

            // These handlers drive the progress bar, splash hiding, error fragment, status bar and
            // SSL prompts for the main view.
            webViewClient.PageStarted += PageStarted;
            webViewClient.PageFinished += PageLoaded;
            webViewClient.ReceivedError += PageError;
            webViewClient.ConnectionNeeded += PageNeedsConnection;
            webViewClient.PageSSLError += PageSSLError;

            htmlView.SetWebViewClient(webViewClient);

            // Setup Footerview Client
            footerView.Settings.JavaScriptEnabled = true;
            footerWebViewClient = new FooterWebViewClient(this);
            // The footer client starts with the same connectivity value and receives later changes
            // through the connectivity receiver.
            footerWebViewClient.IsConnected = mIsOnline;
            footerWebViewClient.PageFinished += OnFooterPageLoaded;
            footerWebViewClient.ReceivedError += OnFooterError;
            footerView.SetWebViewClient(footerWebViewClient);

        }

        /// <summary>
        /// The bar hides once progress reaches 100. PageStarted shows it again and resets it to 0
        /// for the next load.
        /// </summary>
        private void ProgressChanged(object sender, WebViewProgressEventArgs e)
        {
            webProgress.Progress = e.NewProgress;
            if (e.NewProgress >= 100)
            {
                webProgress.Visibility = ViewStates.Gone;
            }
        }

        /// <summary>
        /// A preview app uses a splash image from its file cache when present. Otherwise
        /// multi-tenant apps try a cached tenant splash, and anything else falls back to the
        /// bundled image named in the bundle app info.
        /// </summary>
        private void loadSplash()
        {
            AppInfo ai = AppCore.CurrentAppInfo;
            string splashImgName = ai.SplashImgName;

            var splashImg = FindViewById<ImageView>(Resource.Id.splashImage);

            // preview-app: pull image from preview-app cache, else fallback to bundle
            if (AppCore.IsPreviewApp && !String.IsNullOrWhiteSpace(splashImgName) && AppCore.FileSys.FileExists(splashImgName))
            {
                // The decoded bitmap is set before the stream is disposed.
                using(var fs = AppCore.FileSys.OpenRead(splashImgName))
                {
                    splashImg.SetImageBitmap(global::Android.Graphics.BitmapFactory.DecodeStream(fs));
                }
            }
            else
            {
                // build-app: pull the default image out of the assets folder
                var ai_bundle = AppCore.BundleAppInfo;
                // The bundle's splash name is the default. In multi-tenant mode it is replaced by
                // the cached file path when that file exists.
                string splashImgNameBundle = ai_bundle.SplashImgName;
                bool use_bundle_splash = true;

                if (AppCore.IsMulti)
                {
                    var tenant = AppCore.TenantDB.CurrentTenant;
                    // The chained assignment also overwrites splashImgName with the cached
                    // location, though that variable is not read again in this branch.
                    var cachedSplashImgName = splashImgName = PersistentLayer.Instance.GetString("tenant_splash_Location", default(string));
                    var last_splash_url = PersistentLayer.Instance.GetString("current_splash_url", default(string));

                    // A tenant with an empty splash URL discards the cached file. A changed URL
                    // only schedules a download, so this load still shows the old cached image.
                    if (tenant != null) {
                        if (string.IsNullOrWhiteSpace(tenant.SplashUrl))
                            // i do not think this is valid... if its empty we should _probably_ not nullify it?
                            cachedSplashImgName = null;
                        else if (tenant.SplashUrl != last_splash_url)
                            AppCore.TenantDB.ScheduleDownloadSplash(tenant);
                    }


                    // if we have a cached splash url, use it, otherwise fall back to the name provided by the appinfo.
                    if (cachedSplashImgName != null && AppCore.FileSys.FileExists(cachedSplashImgName))
                    {
                        splashImgNameBundle = cachedSplashImgName;
                        use_bundle_splash = false;
                    }
                    else
                    {
                        use_bundle_splash = true;
                    }
                }

                // Bundled images are opened from the APK assets, and cached tenant images from the
                // app file system.
                if (use_bundle_splash)
                {

                    using (var fs = Assets.Open(splashImgNameBundle))
                    {
                        splashImg.SetImageBitmap(global::Android.Graphics.BitmapFactory.DecodeStream(fs));
                    }
                }
                else
                {
                    using (var fs = AppCore.FileSys.OpenRead(splashImgNameBundle))
                    {
                        splashImg.SetImageBitmap(global::Android.Graphics.BitmapFactory.DecodeStream(fs));
                    }
                }
            }


            // Invalidate forces the ImageView to redraw with the new bitmap.
            splashImg.Invalidate();
        }

        /// <summary>
        /// Reshows the splash with a freshly loaded image and restarts the five-second hide timer.
        /// It does nothing when the splash is already showing.
        /// </summary>
        public void showSplash() {
            if (showingSplash)
                return;

            showingSplash = true;

            FrameLayout splashWindow = FindViewById<FrameLayout>(Resource.Id.splashwindow);
            loadSplash();
            splashWindow.Visibility = ViewStates.Visible;
            queHideSplash();
        }
        /// <summary>
        /// async void, so nothing awaits it. After five seconds it hides the splash if it is still
        /// showing.
        /// </summary>
        private async void queHideSplash() {
            await Task.Delay(5000);
            
            if(showingSplash)
                this.hideSplash();
        }
        /// <summary>
        /// Runs at most once per showing, guarded by showingSplash, and does nothing while the
        /// activity is finishing.
        /// </summary>
        public void hideSplash() {
            // already ran
            if (this.IsFinishing)
                return;
            if (!showingSplash)
                return;
            
            showingSplash = false;
            LinearLayout content = FindViewById<LinearLayout>(Resource.Id.content);
            FrameLayout splashWindow = FindViewById<FrameLayout>(Resource.Id.splashwindow);
            ImageView splashImage = FindViewById<ImageView>(Resource.Id.splashImage);

            // clear decoded image and show web content
            splashImage.SetImageDrawable(null);
            // The content layout becomes visible at the same time the splash frame is removed.
            content.Visibility = ViewStates.Visible;
            splashWindow.Visibility = ViewStates.Gone;
            
            // The null check covers calls that arrive after OnDestroy released the spinner.
            if (loadingSpinner != null)
                loadingSpinner.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Show the status bar with a string resource
        /// </summary>
        /// <param name="resId"></param>
        public void showStatusbar(int resId)
        {
            // Returns quietly once the view has been released in OnDestroy.
            if (htmlStatus == null)
                return;

            htmlStatus.SetText(resId);
            htmlStatus.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Show the status bar with the given text
        /// </summary>
        /// <param name="sStatus"></param>
        public void showStatusbar(string sStatus)
        {
            if (htmlStatus == null)
                return;
            
            htmlStatus.Text = sStatus;
            htmlStatus.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Hide Statusbar
        /// </summary>
        public void hideStatusbar()
        {
            if (htmlStatus == null)
                return;

            // The change is posted to the UI thread, and the null check is repeated inside because
            // the view may be released before the post runs.
            RunOnUiThread(() =>
                {
                    // WebView removes the statusbar too soon.
                    if (htmlStatus == null)
                        return;

                    htmlStatus.Visibility = ViewStates.Gone;
                });
        }

        /// <summary>
        /// Add a fragment to top
        /// </summary>
        /// <param name="frag"></param>
        public void AddErrorFragment(global::Android.App.Fragment frag)
        {
            // Error fragments go into their own container with no animation. State loss is allowed
            // so that errors arriving after state is saved do not throw.
            this.FragmentManager
                .BeginTransaction()
                .Add(Resource.Id.fragmentErrorContainer, frag)
                .SetTransition(FragmentTransit.None)
                .CommitAllowingStateLoss();
        }

        /// <summary>
        /// Add a fragment to top
        /// </summary>
        /// <param name="frag"></param>
        public void AddFragment(global::Android.App.Fragment frag, int container = Resource.Id.fragmentContainer)
        {
            // Other fragments, such as the geolocation prompt, go into the default container with
            // an open animation.
            this.FragmentManager
                .BeginTransaction()
                .Add(container, frag)
                .SetTransition(FragmentTransit.FragmentOpen)
                .CommitAllowingStateLoss();
        }

        /// <summary>
        /// Pop a fragment
        /// </summary>
        /// <param name="frag"></param>
        public void RemoveFragment(global::Android.App.Fragment frag)
        {
            // ASSUMPTION! This is called directly by a fragment
            // that requires itself to be killed in some way.

            // we have to tell the fragment we are dead first
            // then remove it from the fm
            if (frag == geoFrag)
                geoFrag = null;

            // Removing the error fragment makes the WebView visible again, undoing the Invisible
            // set by PageError.
            if (frag == errorFrag)
            {
                htmlView.Visibility = ViewStates.Visible;
                errorFrag = null;
            }

            // Restarts the auto-hide countdown for the settings panel that was opened along with
            // the error.
            QueueHideSettings();

            // State loss is allowed because a page can finish loading after state is saved.
            this.FragmentManager
                .BeginTransaction()
                .Remove(frag)
                .SetTransition(FragmentTransit.FragmentClose)
                .CommitAllowingStateLoss();
        }

        /// <summary>
        /// Sent from WebView when user requests we go into fullscreen video mode
        /// </summary>
        /// <param name="args"></param>
        protected void CustomViewShown(object client, ViewEventArgs e)
        {
            // Entering fullscreen hides the splash and the normal content, so only the custom view
            // is shown.
            hideSplash();
            FindViewById<LinearLayout>(Resource.Id.content).Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Sent from WebView when user leaves fullscreen video mode
        /// </summary>
        /// <param name="args"></param>
        protected void CustomViewHidden(object client, EventArgs e)
        {
            FindViewById<LinearLayout>(Resource.Id.content).Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Chooser path for the older callback. It accepts any type when acceptType is empty and
        /// otherwise passes the type through unchanged.
        /// </summary>
        protected void OpenFileChooser(IValueCallback uploadMsg, Java.Lang.String acceptType, Java.Lang.String capture)
        {

            mUploadMessage = uploadMsg;

            Intent intent = new Intent(Intent.ActionGetContent);
            intent.AddCategory(Intent.CategoryOpenable);
            if (string.IsNullOrEmpty((string)acceptType))
                intent.SetType("*/*");
            else
                intent.SetType((string)acceptType);
            Intent chooserIntent = Intent.CreateChooser(intent, "File Chooser");
            try
            {
                // The result comes back through OnActivityResult under the API 16 code.
                StartActivityForResult(chooserIntent, FILECHOOSER_RESULTCODE_API_16);
            }
            catch (ActivityNotFoundException anf)
            {
                // On failure the callback is dropped, so no later result is delivered to it.
                mUploadMessage = null;
                Toast.MakeText(this, "Cannot Open File Chooser", ToastLength.Long).Show();
            }
            catch (Exception ex)
            {
                mUploadMessage = null;
            }
        }

        /// <summary>
        /// Builds the chooser from the WebView's own FileChooserParams and returns whether a
        /// chooser was actually launched.
        /// </summary>
        protected bool ShowFileChooser(WebView webView, IValueCallback filePathCallback, WebChromeClient.FileChooserParams fileChooserParams)
        {
            mUploadMessage = filePathCallback;

            Intent contentSelector = Intent.CreateChooser(fileChooserParams.CreateIntent(), "File Chooser");
            try
            {
                StartActivityForResult(contentSelector, FILECHOOSER_RESULTCODE_API_21);
            }
            catch (ActivityNotFoundException anf)
            {
                mUploadMessage = null;
                Toast.MakeText(this, "Cannot open file chooser", ToastLength.Long).Show();
                // Returning false tells the WebView that no chooser is showing.
                return false;
            }

            return true;
            
        }

        /// <summary>
        /// Returns true only after handing a new WebView to the transport and sending the message.
        /// Any other path returns false so the WebView opens no window.
        /// </summary>
        protected bool CreateNewWindow(WebView wv, bool isDialog, bool isUserGesture, global::Android.OS.Message resultMsg)
        {
            if (this.IsFinishing)
                return false;

            // The transport comes in through the message's Obj, and without it there is nowhere to
            // attach a new view.
            var webViewTransport = resultMsg.Obj as WebView.WebViewTransport;

            if (webViewTransport == null)
                return false;

            // This should never happen because the client isnt alowed it
            // but we detect GD changes async so there is a short period where 
            // they are out of sync.
            if(GDHelper.AppPolicy.DisableOpenNewWindow)
            {
                TraceLog.Warn(TAG, "CreateNewWindow called but AppPolicy does not allow open in new window, this shouldn't happen");
                Toast.MakeText(this, "Policy blocks opening new window link, try again", ToastLength.Long).Show();
                ((IGDAppPolicyListener)this).OnGDAppPolicyChange(GDHelper.AppPolicy);
                // Re-applies the current policy so the setting stops allowing new windows, then
                // refuses this request.
                return false;
            }
            
            // A plain new WebView is supplied, and SendToTarget passes it back to the WebView that
            // asked for the window.
            webViewTransport.WebView = new global::Android.Webkit.WebView(this);
            resultMsg.SendToTarget();
            return true;
        }

        protected void ShowGeolocationPrompt(DelegatingWebChromeClient client, string origin, GeolocationPermissions.ICallback callback)
        {
            // Only one prompt exists at a time. A second request while one is shown is logged and
            // dropped.
            if (geoFrag != null)
            {
                TraceLog.Error(TAG, "Geolocation prompt called but fragment still exists... ignoring");
                return;
            }

            geoFrag = GeoLocPromptFragment.NewInstance(origin, callback);
            this.AddFragment(geoFrag);
        }

        protected void HideGeolocationPrompt(DelegatingWebChromeClient client)
        {
            if (geoFrag == null)
            {
                TraceLog.Warn(TAG, "Hide geolocation prompt called but no fragment exists, ignoring");
                return;
            }

            // RemoveFragment also clears geoFrag, so the next request can show a prompt again.
            this.RemoveFragment(geoFrag);
        }

        /// <summary>
        /// Runs after every main-view load. It hides the splash and spinner, removes the error
        /// fragment when no error happened, restores the layout, and pushes cache requests when
        /// online.
        /// </summary>
        protected async void PageLoaded(object client, WebViewLoadedEventArgs args)
        {
            TraceLog.Verbose(TAG, "PageLoaded: {0} error:{1}", args.Url, this.hadLoadError);            
            // The URL is escaped before it is sent to analytics.
            AppCore.Analytics.SendEvent("Main", "Page Load", System.Uri.EscapeUriString(args.Url));

            // every time a page finishes loading we hide the splash
            this.hideSplash();

            // Remove The Spinner and the error fragment
            loadingSpinner.Visibility = ViewStates.Gone;
            
            // An error fragment is removed only if the load that just finished did not itself
            // fail.
            if (errorFrag != null && errorFrag.IsVisible && !hadLoadError)
                this.RemoveFragment(errorFrag);

            if (htmlView.TranslationY > 0)
                SlideHtmlView(false);

            refreshPullDown.Alpha = 0;

            // Clears the flag set by ReloadPage, so the hard refresh applies to one load only.
            webViewClient.HardRefresh = false;

            //hide the status bar if online
            if (mIsOnline)
            {
                hideStatusbar();
            }

            // Simple builds load bundled pages and skip the cache update.
            if (AppCore.CurrentAppInfo.Build == AppInfo.BuildType.Simple)
            {
                return;
            }

            if (mIsOnline && Cache.Instance.Enabled && args.CacheRequest != null && args.CacheRequest.Count > 0)
            {
                await UpdateCache(args.CacheRequest);
            }

        }

        protected void PageStarted(object client, WebViewPageStartedEventArgs args)
        {
            TraceLog.Verbose(TAG, "PageStarted: {0}", args.Url);
            webProgress.Visibility = ViewStates.Visible;
            webProgress.Progress = 0;
        }

        /// <summary>
        /// When the first page fails with an SSL error it shows the error fragment, and any later
        /// page gets a dialog naming the host.
        /// </summary>
        protected void PageSSLError(object client, WebViewPageSSLErrorEventArgs args)
        {
            // Stays "<UNKNOWN>" when the error URL does not parse as an absolute URI.
            string url = "<UNKNOWN>";
            System.Uri baseUri = null;

            // we just want the host to create a more human readible prompt
            if (System.Uri.TryCreate(args.SslError.Url, UriKind.Absolute, out baseUri))
            {
                url = baseUri.Host;
            }

            // These lines prevent the default behavior of the webview of displaying an html page (red x image)
            // They also presevent the app from crashing in the case the SSL error happened on the first invocation
            if (string.IsNullOrEmpty(args.WebView.OriginalUrl) && !args.WebView.CanGoBack())
            {
                // A WebView with no original URL and no history is on its first load, so there is
                // no page to keep showing.
                TraceLog.Error(TAG, "Starting Url had an SSL Error, displaying fragment");

                ErrorPromptFragment ept = errorFrag;

                // A new fragment slides the WebView down and opens the settings panel, just as
                // PageError does.
                if (ept == null)
                {
                    ept = ErrorPromptFragment.NewInstance();

                    // To Immitate WebView loaderror
                    SlideHtmlView(true);

                    settingsLayout.Visibility = ViewStates.Visible;
                }

                ept.SetupForSSLError(args);

                // The assignment inside the call stores the new fragment in errorFrag before it is
                // added.
                if (errorFrag == null)
                    AddErrorFragment(errorFrag = ept);

                // Marking the error stops a later PageLoaded from removing the fragment straight
                // away.
                hadLoadError = true;
                hideStatusbar();
            }
            else
            {
                global::Android.Support.V7.App.AlertDialog.Builder builder = new global::Android.Support.V7.App.AlertDialog.Builder(this);
                builder.SetTitle("SSL Error")
                    .SetMessage(String.Format("Page not displayed, invalid certificate for {0}", url))
                    .SetIcon(global::Android.Resource.Drawable.IcDialogAlert)
                    .SetPositiveButton(global::Android.Resource.String.Ok, (s,e) => { return; })
                    .SetNeutralButton("Open in Browser", (s,e) => {
                        try
                        {
                            // The neutral button opens the failing URL in another app and shows a
                            // toast when no app can handle it.
                            Intent linkIntent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(args.SslError.Url));
                            this.StartActivity(linkIntent);
                        }
                        catch(global::Android.Content.ActivityNotFoundException)
                        {
                            Toast.MakeText(this, "No App found to handle link", ToastLength.Short).Show();
                            TraceLog.Warn(TAG, "No Activity found for {0}", args.SslError.Url);
                        }
                    })
                    .Show();
            }
        }

        /// <summary>
        /// Hides the WebView, shows or reuses the error fragment configured for this error, and
        /// reports the error to analytics.
        /// </summary>
        protected void PageError(object client, WebViewErrorEventArgs args)
        {
            // Hide the webview and show the error fragment
            htmlView.Visibility = ViewStates.Invisible;

            TraceLog.Warn(TAG, "Page Error: {0} on {1}", args.Description, args.FailingUrl);
            // An existing fragment is reused and only reconfigured, so repeated errors never stack
            // fragments.
            ErrorPromptFragment ept = errorFrag;

            hideSplash();
            loadingSpinner.Visibility = ViewStates.Gone;
            webProgress.Visibility = ViewStates.Gone;
            // Clearing the refresh flag here matches PageLoaded, since the hard refresh ended with
            // this error.
            webViewClient.HardRefresh = false;

            // Set before the fragment is shown so that a late PageLoaded for the same navigation
            // keeps it.
            hadLoadError = true;
            hideStatusbar();


            if (ept == null)
            {
                ept = ErrorPromptFragment.NewInstance();

                SlideHtmlView(true);
                settingsLayout.Visibility = ViewStates.Visible;
            }
            // The current online state lets the fragment tailor its message to this error.
            ept.SetupForWebViewError(args, mIsOnline);

            if (errorFrag == null)
                AddErrorFragment(errorFrag = ept);

            AppCore.Analytics.SendError(String.Format("Page Error: {0} on {1}", args.Description, args.FailingUrl), false);
        }

        /// <summary>
        /// Raised by the view client when a page needs the network, and shown as the wifi-needed
        /// status text.
        /// </summary>
        protected void PageNeedsConnection(object client, WebViewUrlEventArgs args)
        {
            TraceLog.Info(TAG, "Page: {0} needs connectivity", args.Url);
            showStatusbar(Resource.String.htmlStatusInterceptWifi);
        }

        #region Download Listener

        /// <summary>
        /// Hands the download to the system DownloadManager, which runs it in the background and
        /// shows a notification on completion.
        /// </summary>
        public void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
        {
            var uri = global::Android.Net.Uri.Parse(url);

            var request = new DownloadManager.Request(uri);

            // Falls back to the app's default user agent when the WebView supplies none.
            if (string.IsNullOrWhiteSpace(userAgent))
                request.AddRequestHeader("User-Agent", AppCore.DefaultUserAgent);
            else
                request.AddRequestHeader("User-Agent", userAgent);

            // The MIME type is set only when one was reported.
            if(!string.IsNullOrWhiteSpace(mimetype))
                request.SetMimeType(mimetype);

            // Downloaded files are made visible to the media scanner, and the notification stays
            // after completion.
            request.AllowScanningByMediaScanner();
            request.SetNotificationVisibility(DownloadVisibility.VisibleNotifyCompleted);

            var downloadManager = GetSystemService(global::Android.Content.Context.DownloadService) as DownloadManager;
            // Enqueue starts the download asynchronously, and the toast only confirms that it was
            // queued.
            downloadManager.Enqueue(request);
            Toast.MakeText (this, "Download started", ToastLength.Short).Show ();
        }

        #endregion

        #region Connectivity Listener
        /// <summary>
        /// Sets the WebView to ignore or not network traffic. Used when there is no 
        /// Connectivity.
        /// </summary>
        /// <param name="isAvailable">If set to <c>true</c> is available.</param>
        public void ConnectivityChanged(bool isAvailable)
        {
            // Stored for the online checks elsewhere in the activity. Both WebViews are told so
            // that the page's navigator.onLine follows the change.
            mIsOnline = isAvailable;
            if (htmlView != null)
            {
                htmlView.SetNetworkAvailable(isAvailable);
            }

            if (footerView != null)
            {
                footerView.SetNetworkAvailable(isAvailable);
            }

            // If the network is restored, hide the error
            if (isAvailable)
            {
                // The wifi-needed status is hidden on reconnect but is not reshown on disconnect
                // here.
                hideStatusbar();
            }
        }

        #endregion

        /// <summary>
        /// Called when the policy changes, and also directly from CreateNewWindow, to keep the
        /// multiple-window setting in line with the policy.
        /// </summary>
        void IGDAppPolicyListener.OnGDAppPolicyChange(ANGDAppPolicy policy)
        {
            if (this.IsFinishing || htmlView == null)
                return;

            // Pages can open new windows only when the policy does not forbid it.
            htmlView.Settings.SetSupportMultipleWindows(!policy.DisableOpenNewWindow);
        }

        /// <summary>
        /// Adapts GestureDetector callbacks to C# events. Handlers mark an event handled through
        /// the args, and that flag becomes the detector's return value.
        /// </summary>
        public class GestureDelegator : GestureDetector.SimpleOnGestureListener
        {
            public event EventHandler<global::Android.Views.GestureDetector.ScrollEventArgs> ScrollEvent;
            public event EventHandler<global::Android.Views.GestureDetector.FlingEventArgs> FlingEvent;

            public GestureDelegator() : base()
            {

            }          

            public override bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
            {
                // With no subscriber the base listener's default result is returned.
                if (ScrollEvent == null)
                    return base.OnScroll(e1, e2, distanceX, distanceY);

                var args = new GestureDetector.ScrollEventArgs(false, e1, e2, distanceX, distanceY);

                ScrollEvent(this, args);

                // Handled starts false, so the gesture counts as consumed only when a handler sets
                // it.
                return args.Handled;
            }

            /// <summary>
            /// Works the same way as OnScroll, passing both velocities so the handler can compare
            /// VelocityY with its threshold.
            /// </summary>
            public override bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
            {
                if (FlingEvent == null)
                    return base.OnFling(e1, e2, velocityX, velocityY);

                var args = new GestureDetector.FlingEventArgs(false, e1, e2, velocityX, velocityY);

                FlingEvent(this, args);

                return args.Handled;
            }
        }
    }
#pragma warning restore 618
}
