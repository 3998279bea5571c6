/*
 * Shows the tenant list, refreshes it each time the screen starts and fetches missing tenant icons
 * in the background, then switches the app to the tenant the user taps. OnStart creates a
 * cancellation source; OnStop, OnDestroy and the tap handler cancel it, so icon downloads stop
 * when the screen leaves or a choice is made. A tap checks the tenant's URL, downloads its splash
 * if it changed, turns notifications on for that tenant and registers for push. It then stores the
 * tenant id and restarts MainActivity as a fresh task with the tenant URL.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using GaldaLin.TouchApp.Viewer.Android.Adapters;
using Android.Widget;
using Android.Support.V7.App;
using Android.Text;
using Android.Support.V7.Widget;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace GaldaLin.TouchApp.Viewer.Android
{
	[Activity (ParentActivity=typeof(MainActivity))]
	public class ChooseTenantActivity : AppCompatActivity
	{
		const string TAG = "ChooseTenantActivity";
		TenantAdapter adapter;
		ListView lstTenantList;
		FrameLayout loader;

	    /// <summary>
	    /// Guards creating and disposing _cancelSource, which lifecycle callbacks and the tap
	    /// handler both reach.
	    /// </summary>
	    private readonly object _lock = new object();

		Toolbar _toolBar;


		/// <summary>
		/// Source for the current start cycle's background work; null when none is running.
		/// </summary>
		System.Threading.CancellationTokenSource _cancelSource;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.ChooseTenant);

			loader = FindViewById<FrameLayout>(Resource.Id.loader);
			loader.Visibility = ViewStates.Gone;

			lstTenantList = FindViewById<ListView>(Resource.Id.lstTenantList);

			_toolBar =  FindViewById<Toolbar> (Resource.Id.toolbar);
			SetSupportActionBar(_toolBar);
			SupportActionBar.Title = AppCore.CurrentAppInfo.MultiTenantTitle.ToUpper();
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);

			adapter = new TenantAdapter (this);
			// Filled here so rows show at once, and again in OnStart after the stored list is
			// updated.
			adapter.ResetTenants ();
			lstTenantList.Adapter = adapter;
			lstTenantList.ItemClick += TenantSelect;
		}
			
		protected override async void OnStart()
		{
            base.OnStart();
            SetupCancelSource();
            // The token is copied out because RemoveCancelSource may set _cancelSource to null
            // during the awaits below.
            var ctoken = _cancelSource.Token;
            await AppCore.TenantDB.UpdateTenantList();
            // If OnStop ran while the list was updating, the token is cancelled and the adapter is
            // left alone.
            if (ctoken.IsCancellationRequested)
                return;
            adapter.ResetTenants();

            try
            {
                await Task.Run(() =>
                                  {
                                      ctoken.ThrowIfCancellationRequested();
                                      TraceLog.Debug(TAG, "Getting list of Missing Icons");
                                      var tenantsToDl = AppCore.TenantDB.FindMissingIcons();
                                      // PLINQ runs UpdateIcon for each tenant on pool threads, and
                                      // WithCancellation ends the query with
                                      // OperationCanceledException once the token is cancelled.
                                      tenantsToDl.AsParallel().WithCancellation(ctoken).ForAll(t => this.UpdateIcon(t, ctoken));

                        }, ctoken);
            }
            catch (OperationCanceledException) { }
            catch (AggregateException ae)
            {
                // Cancellations count as handled; any other inner exception makes Handle throw a
                // new AggregateException with those exceptions.
                ae.Handle(ex => ex is OperationCanceledException);
            }

        }

		protected override void OnStop()
		{
			base.OnStop();
            RemoveCancelSource();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
            RemoveCancelSource();
			lstTenantList = null;
			adapter = null;
			_toolBar = null;
			loader = null;
		}

		/// <summary>
		/// Runs on a worker thread and blocks until the download finishes; an id of 0 leaves
		/// nothing to refresh.
		/// </summary>
		void UpdateIcon(Tenant t, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();
			int id = AppCore.TenantDB.DownloadIcon(t, cancellationToken).Result;
            cancellationToken.ThrowIfCancellationRequested();
			if (id == 0)
				return;
			
			if (adapter != null)
			{
				RunOnUiThread(() =>
				{
					// Checked again because OnDestroy may null the adapter between posting and
					// running this lambda.
					if (adapter == null)
						return;
					int pos = adapter.PositionForId(id);
					// Only redraws when the row is on screen: with rows 3 to 10 visible, an icon
					// for row 12 is skipped.
					if(lstTenantList.FirstVisiblePosition <= pos && pos <= lstTenantList.LastVisiblePosition)
						adapter.NotifyDataSetChanged();
				});
			}
		}

		async void TenantSelect(object sender, AdapterView.ItemClickEventArgs e)
		{
			// The adapter's item id is used as the tenant id.
			int tid = (int)e.Id;
			Tenant t = AppCore.TenantDB.FindTenant(tid);
			if (t == null)
			{
				Toast.MakeText(this, "An error occured, try again later", ToastLength.Short).Show();
				return;
			}

			if (!Uri.IsWellFormedUriString(t.Url, UriKind.Absolute))
			{
				Toast.MakeText(this, "Invalid link, please contact support", ToastLength.Long).Show();
				string msg = string.Format("Tenant:{0} ({1}) has invalid url:{2}", t.Name, t.Id, t.Url);
				TraceLog.Error(TAG, msg);
				AppCore.Analytics.SendError(msg, false);
				return;
			}

			// Showing the loader and disabling the list blocks a second tap during the awaits, and
			// cancelling the source stops icon downloads.
			loader.Visibility = ViewStates.Visible;
			lstTenantList.Enabled = false;
		    RemoveCancelSource();


            await GetSplash(t);

			var settings = AppCore.TenantDB.FindSettings(tid);

			// All subscriptions are cleared first, then the chosen tenant gets Notify set before
			// RegisterForTenantPush reads NotifyList.
			AppCore.TenantDB.UnsubscribeAllTenants();
			if (settings != null && !settings.Notify)
			{
				settings.Notify = true;
				AppCore.TenantDB.UpdateSetting(settings);
			}

			RegisterForTenantPush();

			// The id is stored before MainActivity starts.
			PersistentLayer.Instance.Edit().PutInt("current_tenant", tid).Commit();


			AppCore.Analytics.SetTenant(t.Id);

			loader.Visibility = ViewStates.Gone;

			Intent intent = new Intent(this, typeof(MainActivity));
			if (t != null && !string.IsNullOrEmpty(t.Url))
				intent.PutExtra("url", t.Url);

			// ClearTask with NewTask replaces the back stack, so Back does not return to this
			// screen.
			intent.AddFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask);
			StartActivity(intent);
            Finish();
		}

		/// <summary>
		/// Downloads only when no splash URL is stored or it differs: stored "a" with tenant "b"
		/// downloads, "a" with "a" skips. A null tenant does nothing.
		/// </summary>
		public async Task GetSplash(Tenant t)
		{
			if (t != null)
			{
				var oldSplashUrl = PersistentLayer.Instance.GetString("current_splash_url", null);
				if (string.IsNullOrWhiteSpace(oldSplashUrl) || t.SplashUrl != oldSplashUrl)
				{
					TraceLog.Debug(TAG, "Downloading Splash {0}", t.SplashUrl);
					await AppCore.TenantDB.DownloadSplash(t);
				}
			}
		}

		/// <summary>
		/// Registration runs on a pool thread, and because this is async void, TenantSelect does
		/// not wait for it.
		/// </summary>
		public async void RegisterForTenantPush()
		{
			AppCore.PushLogDB.ResetRefreshTimeout();
			await Task.Run(()=> GcmService.RegisterAzure(this, AppCore.TenantDB.NotifyList()));
		}

        /// <summary>
        /// Any earlier source is cancelled and disposed first, so at most one exists.
        /// </summary>
        void SetupCancelSource()
        {
            lock (_lock)
            {
                RemoveCancelSource();
                _cancelSource = new CancellationTokenSource();
            }
        }

        void RemoveCancelSource()
        {
            lock (_lock)
            {
                // Reached from OnStop, OnDestroy and TenantSelect, so it can run with nothing set.
                if (_cancelSource == null)
                    return;

                _cancelSource.Cancel();
                _cancelSource.Dispose();
                _cancelSource = null;
            }
        }
	}

}
