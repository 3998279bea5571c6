/*
 * Runs the settings screen for offline caching, cache and app updates, sharing, messages, and
 * preview or tenant choice, and hides the controls the current app setup does not support.
 * OnCreate binds the views and handlers. OnStart sends the user to the disabled-app screen when
 * needed and otherwise starts a background cache size calculation. OnResume restores the user's
 * cache switch from persistent storage, and OnPause writes it back. The update buttons build their
 * request list off the UI thread and ask for confirmation; UpdateCache then runs the updates
 * behind a cancellable progress dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using AlertDialog = Android.Support.V7.App.AlertDialog;
using Toolbar = Android.Support.V7.Widget.Toolbar;

namespace GaldaLin.TouchApp.Viewer.Android
{
	[Activity(Label = "Settings", ParentActivity = typeof(MainActivity))]
	public class SettingsActivity : AppCompatActivity
	{
		const string TAG = "SettingsActivity";
		/// <summary>
		/// The pending cache size calculation, read and replaced only under _lock. A new
		/// calculation may start only when this is null or completed.
		/// </summary>
		Task _calcCacheTask = null;
		readonly object _lock = new object();

		TextView _txtCacheSize;
		Button _btnUpdateCache;
		Button _btnUpdateApp;
		Button _btnShareApp;
		Button _btnClearCache;
		Button _btnMessages;
		SwitchCompat _tglBtnCache;
		Toolbar _toolBar;
		/// <summary>
		/// The latest update's progress dialog, kept so OnDestroy can close it.
		/// </summary>
		ProgressDialog _updateDialog;

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			SetContentView(Resource.Layout.Settings);

			_txtCacheSize = FindViewById<TextView>(Resource.Id.txtCacheSize);
			_tglBtnCache = FindViewById<SwitchCompat>(Resource.Id.tglBtnCacheEnable);
			_btnUpdateCache = FindViewById<Button>(Resource.Id.btnUpdateCache);
			_btnUpdateApp = FindViewById<Button>(Resource.Id.btnUpdateApp);
			_btnMessages = FindViewById<Button>(Resource.Id.btnMessages);
			_btnClearCache = FindViewById<Button>(Resource.Id.btnClearCache);
			_btnShareApp = FindViewById<Button>(Resource.Id.btnShareApp);

			_toolBar = FindViewById<Toolbar>(Resource.Id.mytoolbar);
			SetSupportActionBar(_toolBar);
			SupportActionBar.Title = "SETTINGS";
			SupportActionBar.SetDisplayHomeAsUpEnabled(true);

			// Click drives the confirmation flow. CheckedChange keeps the dependent buttons in
			// step with the switch, including when code sets Checked.
			_tglBtnCache.Click += CacheTogglePressed;
			_tglBtnCache.CheckedChange += CacheToggleChanged;
			_btnUpdateCache.Click += AskUpdateCache;
			_btnUpdateApp.Click += AskUpdateAllCache;
			_btnClearCache.Click += ClearCachePressed;

			//Preview App/Bundle Choose
			var btnChangePreview = FindViewById<Button>(Resource.Id.btnChangePreview);
			if (!AppCore.IsPreviewApp)
				btnChangePreview.Visibility = ViewStates.Gone;
			else
			{
				btnChangePreview.Click += (a, e) =>
				{
					AppCore.Analytics.SendEvent("Settings", "Choose Preview", null, null);
					var intent = new Intent(this, typeof(ChoosePreviewActivity));
					intent.AddFlags(ActivityFlags.ClearTop);
					StartActivity(intent);
				};
			}

			//Multi App/Tenant Choose
			var btnChangeTenant = FindViewById<Button>(Resource.Id.btnChangeTenant);
			if (AppCore.IsMulti && AppCore.BundleAppInfo.ShowChooseTenant)
			{
				btnChangeTenant.Text = "   " + "Choose " + AppCore.CurrentAppInfo.MultiTenantTitle;
				btnChangeTenant.Click += (a, e) =>
				{
					var intent = new Intent(this, typeof(ChooseTenantActivity));
					StartActivity(intent);
				};
			}
			else
			{
				btnChangeTenant.Visibility = ViewStates.Gone;
			}

			//Messages
			_btnMessages.Click += (a, e) =>
			{
				var intent = new Intent(this, typeof(PushLogListActivity));
				StartActivity(intent);
			};

			//Out of Office
			var btnOutOfOffice = FindViewById<Button>(Resource.Id.btnOutOfOffice);
			btnOutOfOffice.Visibility = ViewStates.Gone;

			//Share App
			_btnShareApp.Click += (a, e) =>
			{
				// Checked again at press time, even though OnResume hides the button when there is
				// no content to share.
				var shareContent = AppCore.ShareContent;
				if (shareContent == null)
				{
					TraceLog.Warn(TAG, "Share button pressed but no content available to share");
					Toast.MakeText(this, "Feature is disabled", ToastLength.Short).Show();
					return;
				}

				var sendIntent = new Intent();
				sendIntent.SetAction(Intent.ActionSend);
				sendIntent.SetType("text/plain");
				sendIntent.PutExtra(Intent.ExtraText, shareContent);
				StartActivity(Intent.CreateChooser(sendIntent, "Share App"));
			};
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// RefreshCacheSize and CalculateCacheSize test _txtCacheSize for null, so a size
			// calculation that finishes after this point leaves the view alone.
			_txtCacheSize = null;
			_btnClearCache = null;
			_btnUpdateApp = null;
			_btnUpdateCache = null;
			_tglBtnCache = null;
			_btnShareApp = null;
			_btnMessages = null;

			// A running cache update's dialog goes with the screen; the update's own Dismiss then
			// finds it closed.
			if (_updateDialog != null)
				_updateDialog.Dismiss();

			lock (_lock)
			{
				_calcCacheTask = null;
			}
		}

		protected override void OnStart()
		{
			base.OnStart();

			// Google Analytics: start measuring activity
			AppCore.Analytics.SendScreenView("Settings");

			// HandleDisabled has already called Finish, so no size calculation is started.
			// OnResume checks IsFinishing for the same case.
			if (HandleDisabled())
				return;

			RefreshCacheSize();
		}

		protected override void OnResume()
		{
			base.OnResume();

			// if activity is finishing from HandleDisabled... bail early
			if (IsFinishing)
				return;

			// The switch defaults to on when nothing has been stored yet.
			bool userCacheEnabled = PersistentLayer.Instance.GetBool("cache.user.enabled", true);
			EnableCacheButtonUI(userCacheEnabled);
			// Setting Checked here raises CheckedChange but not Click, so restoring the state does
			// not open the disable prompt.
			_tglBtnCache.Checked = userCacheEnabled;

			if (AppCore.ShareContent == null)
				_btnShareApp.Visibility = ViewStates.Gone;
			else
				_btnShareApp.Visibility = ViewStates.Visible;

			// Non-preview apps follow CacheEnabledAndroid. Preview apps keep offline mode unless
			// the build is Unpublished, which also hides sharing and messages.
			bool offlineEnabled = true;
			if (!AppCore.IsPreviewApp)
				offlineEnabled = AppCore.CurrentAppInfo.CacheEnabledAndroid;
			else if (AppCore.CurrentAppInfo.Build == AppInfo.BuildType.Unpublished)
			{
				offlineEnabled = false;
				_btnShareApp.Visibility = ViewStates.Gone;
				_btnMessages.Visibility = ViewStates.Gone;
			}

			ShowCacheButtonUI(offlineEnabled);
		}

		protected override void OnPause()
		{
			base.OnPause();
			// Saved on pause so that the next OnResume restores this value.
			PersistentLayer.Instance.Edit().PutBool("cache.user.enabled", _tglBtnCache.Checked).Commit();
		}

		/// <summary>
		/// By the time Click fires, the switch has already flipped, so Checked holds the new state.
		/// Turning it on enables caching only when the app allows it. Turning it off puts the
		/// switch back on, and it goes off only if the user answers Yes.
		/// </summary>
		void CacheTogglePressed(object sender, EventArgs args)
		{
			if (_tglBtnCache.Checked)
			{
				if (AppCore.IsPreviewApp || AppCore.CurrentAppInfo.CacheEnabledAndroid)
				{
					Cache.Instance.EnableCaching();
				}
				return;
			}

			_tglBtnCache.Checked = true;
			var builder = new AlertDialog.Builder(this);
			builder
			.SetMessage("Disable offline viewing and clear associated files?")
			.SetPositiveButton(global::Android.Resource.String.Yes, (s, e) =>
			{
				_tglBtnCache.Checked = false;
				Cache.Instance.DisableCaching();
				RefreshCacheSize();
			})
			.SetNegativeButton(global::Android.Resource.String.No, (s, e) => { })
			.Show();
		}

		void CacheToggleChanged(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			EnableCacheButtonUI(e.IsChecked);
		}

		void AskUpdateCache(object sender, EventArgs args)
		{
			AppCore.Analytics.SendEvent("Settings", "Update Cache", null, null);

			var updateEnumeration = Cache.Instance.GetNeededCacheUpdates(true);

			// Any() runs on the UI thread to decide whether to prompt. The full list is built
			// separately in Task.Run while the dialog is open, so the enumeration is walked twice.
			var needsUpdating = updateEnumeration.Any();

			// materialize the queryable enumeration in a background task
			var updateRequests = Task.Run(() => updateEnumeration.ToList());

			if (needsUpdating)
			{
				var builder = new AlertDialog.Builder(this);
				builder
				.SetMessage("Update Cache now?")
				.SetPositiveButton(global::Android.Resource.String.Yes, (s, e) =>
				{
					UpdateCache(updateRequests);
				})
				.SetNegativeButton(global::Android.Resource.String.No, (s, e) => { })
				.Show();
			}
			else
			{
				Toast.MakeText(this, "Cache Is Up To Date.", ToastLength.Short).Show();
			}
		}

		void AskUpdateAllCache(object sender, EventArgs args)
		{
			AppCore.Analytics.SendEvent("Settings", "Update App", null, null);

			// Same flow as AskUpdateCache, but it asks for every cache update rather than only the
			// needed ones.
			var updateEnumeration = Cache.Instance.GetAllCacheUpdates();

			var needsUpdating = updateEnumeration.Any();

			// materialize the queryable enumeration in a background task
			var updateRequests = Task.Run(() => updateEnumeration.ToList());

			if (needsUpdating)
			{
				var builder = new AlertDialog.Builder(this);
				builder
				.SetMessage("Update App now?")
				.SetPositiveButton(global::Android.Resource.String.Yes, (s, e) =>
				{
					UpdateCache(updateRequests);
				})
				.SetNegativeButton(global::Android.Resource.String.No, (s, e) => { })
				.Show();
			}
			else
			{
				Toast.MakeText(this, "App Is Up To Date.", ToastLength.Short).Show();
			}
		}

		void ClearCachePressed(object sender, EventArgs args)
		{
			var builder = new AlertDialog.Builder(this);
			builder
			.SetMessage("Clear Cache now?")
			.SetPositiveButton(global::Android.Resource.String.Yes, (s, e) =>
			{
				// After clearing, the size is refreshed, non-preview apps reload their bundled
				// assets, the assets file is rewritten and the WebView cache is emptied.
				Cache.Instance.Clear();
				RefreshCacheSize();
				if (!AppCore.IsPreviewApp)
					Cache.Instance.LoadAssets(Cache.BundleAssets());
				Cache.Instance.UpdateAssetsFile();
				ClearWebViewCache();
			})
			.SetNegativeButton(global::Android.Resource.String.No, (s, e) => { })
			.Show();
		}

		/// <summary>
		/// Handles deferred updating of cache content.
		/// </summary>
		async void UpdateCache(Task<List<CacheUpdateRequest>> updateRequests)
		{
			var cts = new CancellationTokenSource();

			// The local copy is what finally dismisses, so this call closes its own dialog even if
			// a later update has replaced _updateDialog.
			var dialog = _updateDialog = new ProgressDialog(this);
			dialog.SetMessage("Updating Cache...");
			// Backing out raises CancelEvent, which cancels the token passed to ExecuteUpdates.
			dialog.SetCancelable(true);
			dialog.SetProgressStyle(ProgressDialogStyle.Horizontal);
			// An empty format hides the numeric current/max text under the bar.
			dialog.ProgressNumberFormat = "";
			dialog.Show();

			// handle dialog cancellation
			EventHandler cancellation = (o, e) =>
			{
				cts.Cancel();
			};
			dialog.CancelEvent += cancellation;

			try
			{
				// wait for the request list to be prepared
				var needed = await updateRequests;

				// Max is the total Size of the requests, cast to int. For example, requests of 300
				// and 700 give a Max of 1000. s.Current is assigned directly to Progress, so both
				// must use the same units.
				dialog.Max = (int)needed.Sum(r => r.Size);

				// A Progress created on the UI thread posts its callbacks back to that thread, so
				// the dialog can be updated here.
				var progress = new Progress<ProgressStatus>(s =>
				{
					if (dialog != null)
					{
						dialog.Progress = s.Current;
					}
				});

				await Cache.Instance.ExecuteUpdates(needed, cts.Token, progress);
				// The main screen reloads its page and footer from the refreshed cache on resume.
				PersistentLayer.Instance.Edit().PutBool("KEY_WEBVIEW_REFRESH", true).Commit();
			}
			catch(Exception e)
			{
				// Any failure, from building the list or from running the updates, is logged by
				// type name only and leaves the refresh flag unset.
				TraceLog.Error(TAG, "Exception updating cache: {0}", e.GetType().Name);
			}
			finally
			{
				// handle dialog cancellation
				dialog.CancelEvent -= cancellation;
				// Runs on success and on failure, so the handler is always detached and the dialog
				// always closed.
				dialog.Dismiss();
			}

			RefreshCacheSize();
		}

		/// <summary>
		/// Check if the app has been disabled and bail out if so.
		/// </summary>
		/// <returns></returns>
		bool HandleDisabled()
		{
			if (!AppCore.IsDisabled)
				return false;

			var intent = new Intent(this, typeof(DisabledAppActivity));
			// Finish ends this screen with a Canceled result once the disabled-app screen has been
			// started.
			intent.AddFlags(ActivityFlags.NoUserAction);
			StartActivity(intent);
			SetResult(Result.Canceled);
			Finish();

			return true;
		}

		/// <summary>
		/// Syncs UI to cache enabled state.
		/// </summary>
		/// <param name="enable"></param>
		void EnableCacheButtonUI(bool enable)
		{
			_btnUpdateCache.Enabled = enable;
			_btnUpdateApp.Enabled = enable;
			_btnClearCache.Enabled = enable;

			// Disabled buttons also get gray text.
			var color = enable ? Color.Black : Color.Gray;
			_btnUpdateCache.SetTextColor(color);
			_btnUpdateApp.SetTextColor(color);
			_btnClearCache.SetTextColor(color);
		}

		void ShowCacheButtonUI(bool show)
		{
			var visibility = show ? ViewStates.Visible : ViewStates.Gone;

			_tglBtnCache.Visibility = visibility;
			_btnUpdateCache.Visibility = visibility;
			_btnUpdateApp.Visibility = visibility;
			_btnClearCache.Visibility = visibility;
			_txtCacheSize.Visibility = visibility;
			var txtDownload = FindViewById<RelativeLayout>(Resource.Id.txtDownload);
			txtDownload.Visibility = visibility;
			// These two layouts are looked up on every call instead of being cached in fields.
			var txtCacheSize = FindViewById<RelativeLayout>(Resource.Id.linearLayout5);
			txtCacheSize.Visibility = visibility;
		}

		void ClearWebViewCache()
		{
			AppCore.Analytics.SendEvent("Settings", "Cache Cleared", null, null);
			// A throwaway WebView gives access to ClearCache, which empties the application's
			// shared WebView cache, disk files included. The view is then destroyed and disposed.
			var wv = new WebView(this);
			wv.ClearCache(true);
			wv.Destroy();
			wv.Dispose();
		}

		void RefreshCacheSize()
		{
			// calculate cache size in the background if one isn't running already
			if (_txtCacheSize == null)
				return;

			lock (_lock)
			{
				// If a calculation is still running, no second one starts; the running one writes
				// the label when it finishes.
				if (_calcCacheTask == null || _calcCacheTask.IsCompleted)
					_calcCacheTask = CalculateCacheSize();
			}
		}

		async Task CalculateCacheSize()
		{
			if (_txtCacheSize == null)
				return;
			// "-" shows on the label while the size is being computed.
			_txtCacheSize.Text = "-";
			try
			{
				var size = await Cache.Instance.GetCacheSizeAsync();
				// Checked again because the activity may have been destroyed during the await.
				if (_txtCacheSize == null)
					return;

				// Sizes of 1000 KB and above switch to MB with a divisor of 1024. For example,
				// 512,000 bytes gives "500.00KB", 1,024,000 bytes is 1000 KB and gives "0.98MB",
				// and 0 gives "0KB".
				string resultString = "0KB";
				if (size != 0)
				{
					double sizeKB = size / 1024.0;
					if (sizeKB >= 1000)
						resultString = String.Format("{0:F2}MB", sizeKB / 1024.0);
					else
						resultString = String.Format("{0:F2}KB", sizeKB);
				}
				_txtCacheSize.Text = resultString;
			}
			catch(Exception e)
			{
				TraceLog.Error(TAG, "Exception Calculating cache size: {0}", e.GetType().Name);
			}
		}
	}
}
