/*
 * Routes link taps in a footer WebView to the main activity or to other apps instead of letting
 * the footer navigate. Web URLs load in the main activity, tel and mailto links start external
 * apps, map links become a maps web URL, and native-scheme links are parsed into push log, camera
 * or browse actions. The activity is held through a weak reference, and while it is gone or before
 * the first page has finished, taps are left to the WebView. Resource loading goes through the
 * inherited caching interception.
 */
using Android.Webkit;
using Android.Content;
using Android.Net;
using Android.Widget;

using GaldaLin.TouchApp.Footer;

using AppCore;
using GaldaLin.TouchApp.Viewer.Utils;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Web view client that will understand native "Footer" native:// protocol links
	/// </summary>
	public class FooterWebViewClient : InterceptingWebClient
	{

		private const string TAG = "FooterWebView";

		/// <summary>
		/// Web view client that will understand native "Footer" native:// protocol links
		/// </summary>
		public FooterWebViewClient()
		{
		}
		public FooterWebViewClient(MainActivity context) : this()
		{
			// A weak reference keeps the footer client from holding the activity alive.
			wContext = new System.WeakReference<MainActivity>(context);
		}

		/// <summary>
		/// Null when the client was built without an activity or the activity has been collected.
		/// </summary>
		MainActivity Activity
		{
			get
			{
				var wContext = this.wContext;
				if (wContext == null)
				{
					return null;
				}
				if (wContext.TryGetTarget(out var act))
				{
					return act;
				}
				return null;
			}
		}

		public bool IsLoaded { get; set; }
		System.WeakReference<MainActivity> wContext;

		public override bool ShouldOverrideUrlLoading(WebView view, string url)
		{
			var act = Activity;
			if (act == null)
			{
				// With no activity to route to, the footer loads the URL itself.
				return false;
			}
			// IsLoaded is false until the first OnPageFinished, so the footer's own initial load
			// isn't intercepted.
			if (!IsLoaded)
			{
				//Ignored
				return false;
			}
			//Normal web protocols get stuffed back into the normal view
			if (url.StartsWith("http:") || url.StartsWith("https:"))
			{
				AppCore.Analytics.SendEvent("Footer", "URL", null, null);
				// The page opens in the main view, and returning true keeps the footer on its own
				// page.
				act.LoadUrl(url);
				return true;
			}
			// The link helper gets a chance before the scheme-specific handling below.
			if (GDHelper.HandleLink(view.Context, url))
			{
				return true;
			}
			Intent sendIntent;
			if (url.StartsWith("tel:"))
			{
				AppCore.Analytics.SendEvent("Footer", "Telephone", null, null);
				var uri = Uri.Parse(url);
				sendIntent = new Intent(Intent.ActionView, uri);
				try
				{
					view.Context.StartActivity(sendIntent);
				}
				catch (ActivityNotFoundException)
				{
					Toast.MakeText(view.Context, "No activity found to handle tel: scheme", ToastLength.Short).Show();
				}
			}
			else if (url.StartsWith("mailto:"))
			{
				AppCore.Analytics.SendEvent("Footer", "Email", null, null);
				sendIntent = new Intent(Intent.ActionSend);
				// Only the address after the scheme goes in the recipient list; a query after it,
				// such as a subject, is left out.
				sendIntent.PutExtra(Intent.ExtraEmail, new string[] { url.Substring(@"mailto:".Length).Split('?')[0] });
				// This MIME type limits the chooser to email apps.
				sendIntent.SetType("message/rfc822");
				try
				{
					view.Context.StartActivity(sendIntent);
				}
				catch (ActivityNotFoundException)
				{
					Toast.MakeText(view.Context, "No activity found to handle mailto: link", ToastLength.Short).Show();
				}
			}
			//Note this will call web maps
			else if (url.StartsWith("map:"))
			{
				AppCore.Analytics.SendEvent("Footer", "Map", null, null);
				// The text after "map:" is appended without encoding, so "map:Main St" loads
				// .../maps/place/Main St in the main view.
				act.LoadUrl(@"https://www.google.com/maps/place/" + url.Substring(@"map:".Length));
			}
			//We're a native action of some kind
			else if (FooterNativeUri.IsNativeUri(url))
			{
				var action = FooterNativeUri.Parse(url);
				switch (action.Action)
				{
					case FooterNativeUri.FooterNativeAction.Pushlog:
						AppCore.Analytics.SendEvent("Footer", "Messages", null, null);
						var intent = new Intent(view.Context, typeof(PushLogListActivity));
						// Started from the activity with request code 0, so any result comes back
						// to that activity.
						Activity.StartActivityForResult(intent, 0);
						break;
					case FooterNativeUri.FooterNativeAction.Camera:
						AppCore.Analytics.SendEvent("Footer", "Camera", null, null);
						// Without an email query value the camera action is refused and the footer
						// stays on its page.
						if (string.IsNullOrWhiteSpace(action.QueryValues.GetValue("email", null)))
						{
							TraceLog.Warn(TAG, "Camera action has no email specified, ignoring");
							return true;
						}
						var ci = new Intent(view.Context, typeof(PhotoPreviewActivity));
						ci.PutExtra("url", url);
						Activity.StartActivity(ci);
						break;
					case FooterNativeUri.FooterNativeAction.Browse:
						AppCore.Analytics.SendEvent("Footer", "Ext URL", null, null);
						// A browse action with no target does nothing but returns true, so the
						// footer still doesn't navigate.
						if (string.IsNullOrWhiteSpace(action.Data))
						{
							TraceLog.Info(TAG, "Native Browse action given but data string is null/empty/whitespace");
							return true;
						}
						if (GDHelper.HandleLink(view.Context, action.Data))
						{
							return true;
						}
						// When policy forbids an external browser, the target loads in the main
						// activity instead.
						if (GDHelper.AppPolicy.DisableFooterOpenBrowser)
						{
							TraceLog.Info(TAG, "App Policy prevents footer opening new window, loading footer item inside the webview");
							Activity.LoadUrl(action.Data);
							return true;
						}
						try
						{
							var webIntent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(action.Data));
							view.Context.StartActivity(webIntent);
						}
						catch (ActivityNotFoundException)
						{
							Toast.MakeText(view.Context, "No App found to handle link", ToastLength.Long).Show();
							TraceLog.Warn(TAG, "No Activity found for {0}", action.Data);
						}
						break;
					// Unknown native actions are reported in a toast and the log, and the tap is
					// consumed.
					default:
						AppCore.Analytics.SendEvent("Footer", "Unknown Action", null, null);
						Toast.MakeText(Activity, string.Format("Unknown Native Action: {0}", action.Action), ToastLength.Long).Show();
						TraceLog.Warn(TAG, "Ignoring unknown native command:{0}", action.Action);
						break;
				}
			}
			// Every URL that reaches this point is consumed, including schemes that matched no
			// branch, so the footer never navigates away.
			return true;
		}

		public override void OnPageFinished(WebView webView, string url)
		{
			base.OnPageFinished(webView, url);
			// Set after the base call, so routing begins only once the first page load has
			// finished.
			IsLoaded = true;
		}
	}
}
