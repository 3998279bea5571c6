/*
 * Shows the stored push-notification logs newest first, in pages of maxGet entries. OnCreate sets
 * up the toolbar and calls LoadData, which refreshes from the server once, shows the first page
 * and wires the scroll listener whose load-more event appends further pages. Tapping an entry
 * opens its details for a result. An Ok result reloads the first page from the local store and may
 * hand a returned url back to MainActivity. OnStart records the screen view, exits to the disabled
 * screen if needed and clears the launcher badge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V7.Widget;
using Android.Support.V7.App;
using System.Net;
using ME.Leolin.Shortcutbadger;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// ParentActivity makes MainActivity the Up target for the home button enabled in OnCreate.
	/// </summary>
	[Activity(ParentActivity=typeof(MainActivity))]
	public class PushLogListActivity : AppCompatActivity
	{
		const string TAG = "PushLogListActivity";
		ListView lstView;
		PushLogAdapter adapter;
		Toolbar _toolBar; 
		/// <summary>
		/// Holds the first page returned by LoadPushLog; null until the first load, which is the
		/// only time a server refresh runs.
		/// </summary>
		List<PushLog.Logs> currentList;
		EndlessListView endList;
		TextView txtNoMessage;
		/// <summary>
		/// Added to e.Page when skipping entries for the next page.
		/// </summary>
		int startInc;
		/// <summary>
		/// Page size: the first load and each load-more take at most this many logs.
		/// </summary>
		int maxGet = 10;


		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			SetContentView(Resource.Layout.PushLogList);

			_toolBar = FindViewById<Toolbar>(Resource.Id.toolbar);
			txtNoMessage = FindViewById<TextView>(Resource.Id.txtNoMessage);

			SetSupportActionBar(_toolBar);
			SupportActionBar.Title = "MESSAGES"; 
			SupportActionBar.SetDisplayHomeAsUpEnabled(true); 

			LoadData();
		}

		protected override void OnResume()
		{
			if (adapter != null)
			{
				// adapter stays null until LoadData reaches the list setup, so this check is
				// skipped before then.
				txtNoMessage.Visibility = adapter.Count == 0 ? ViewStates.Visible : ViewStates.Gone;
			}
			base.OnResume();
		}

		protected override void OnStart()
		{
			base.OnStart();

			AppCore.Analytics.SendScreenView("Messages");

			HandleDisabled();

			ShortcutBadger.RemoveCount(this);
		}

		async void LoadData()
		{
			var fl = FindViewById<FrameLayout>(Resource.Id.lytListLoading);
			fl.Visibility = ViewStates.Visible;

			lstView = FindViewById<ListView>(Resource.Id.lstView);

			if (currentList == null)
			{
				currentList = await LoadPushLog(serverRefresh: true);
			}

			// With no logs the adapter is never created and no scroll or click handlers are
			// attached.
			if (!currentList.Any())
			{
				fl.Visibility = ViewStates.Gone;
				return;
			}

			// A new scroll listener per load; its loadMoreEvent drives onLoadMore.
			endList = new EndlessListView(maxGet, 0);

			fl.Visibility = ViewStates.Gone;

			adapter = new PushLogAdapter(this, currentList);
			lstView.Adapter = adapter;
			txtNoMessage.Visibility = adapter.Count == 0 ? ViewStates.Visible : ViewStates.Gone;

			lstView.SetOnScrollListener(endList);
			lstView.ItemClick += OnItemClick;
			endList.loadMoreEvent += onLoadMore;
		}

		private bool HandleDisabled()
		{
			// Returns true after starting the disabled screen and finishing with Canceled, so
			// callers stop their own work.
			if (AppCore.IsDisabled)
			{
				var intent = new Intent(this, typeof(DisabledAppActivity));
				intent.AddFlags(ActivityFlags.NoUserAction);
				this.StartActivity(intent);
				this.SetResult(Result.Canceled);
				this.Finish();
				return true;
			}

			return false;
		}

		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			if (IsFinishing || HandleDisabled())
				return;

			if (resultCode == Result.Ok)
			{
				// Reads the first page again from the local store only, without a server refresh.
				currentList = LoadPushLog(serverRefresh: false).Result;

				lstView.RemoveAllViewsInLayout();
				adapter.RefreshLogs(currentList);
				// Paging restarts after the reload; later pages skip the e.Page entries already
				// shown, from the newest.
				startInc = 0;

				// The details screen may return a url; it is passed up to MainActivity with Ok and
				// this screen closes.
				var url = data.GetStringExtra("url");
				if (!string.IsNullOrEmpty(url))
				{
					var intent = new Intent(this, typeof(MainActivity));
					intent.PutExtra("url", url);
					this.SetResult(Result.Ok, intent);
					this.Finish();
				}
			}
		}

		public void OnItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			// The clicked item's id is used as the index into currentList.
			var position = (int)e.Id;
			var log = currentList[position];

			var intent = new Intent(this, typeof(PushLogDetailsActivity));
			intent.PutExtra("id", log.Id);
			this.StartActivityForResult(intent, 0);
		}

		async Task<List<PushLog.Logs>> LoadPushLog(bool serverRefresh)
		{
			if (serverRefresh)
			{
				try
				{
					await AppCore.PushLogDB.RefreshDataAsync(30); 
				}
				catch (AggregateException aex)
				{
					// Every inner exception is marked handled, so the list still loads from the
					// local store; network errors log as warnings, others as errors.
					aex.Flatten().Handle(ex =>
					{
						if (ex is WebException)
						{
							TraceLog.Warn(TAG, "(Aggregated) {0} refreshing PushLogs - {1}", ex.GetType().Name, ex.Message);
							return true;
						}

						TraceLog.Error(TAG, "(Aggregrated) Error refreshing PushLogs: {0} {1}", ex.GetType().Name, ex.Message);

						return true;
					});
				}
				catch (WebException wex)
				{
					TraceLog.Warn(TAG, "{0} refreshing PushLogs - {1}", wex.GetType().Name, wex.Message);
				}
				catch (Exception ex)
				{
					TraceLog.Error(TAG, "EXCEPTION REFRESHING PUSH LOGS: {0} {1}", ex.GetType().Name, ex.Message);
				}
			}

			// Newest first, keeping only the first maxGet entries.
			return AppCore.PushLogDB.GetLatestDecending().Take(maxGet).ToList();
		}

		public void OnBackBtnPress(object sender, EventArgs e)
		{
			this.OnBackPressed();
		}

		public void onLoadMore(Object sender, EndlessListEventArgs e)
		{
			// With e.Page 10 and startInc 0 this skips 10 and takes the next 10, the 11th to 20th
			// newest.
			var data = AppCore.PushLogDB.GetLatestDecending().Skip(e.Page + startInc).Take(maxGet).ToList();

			// An empty page adds nothing to the adapter.
			if (data.Count == 0)
				return;

			adapter.AddLogs(data);
		}
	}
}
