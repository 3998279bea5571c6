/*
 * Turns WebView callbacks into C# events and tracks which page URLs are loading at the moment.
 * OnPageStarted appends each URL to a locked list, OnPageFinished empties it, and main-frame
 * errors either empty it or drop the failing URL. That list lets OnConnectionNeeded charge an
 * offline request to the newest page, and lets OnReceivedSslError raise PageSSLError only when the
 * failing URL is one being loaded. ShouldOverrideUrlLoading keeps matching schemes inside the view
 * and sends the rest to a link helper or an external activity. The event argument classes carry
 * the view, the URL and extra data to handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Android.Webkit;
using Android.Net.Http;
using Android.Graphics;
using Android.Views;
using Android.Content;
using Android.Runtime;

using AppCore;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// Provides an extensible base <see cref="global::Android.Webkit.WebViewClient"/>
	/// that allows members to register for certain events
	/// instead of creating lots of child classes
	/// </summary>
	public class DelegatingWebViewClient : WebViewClient, IConnectivityListener
	{

		private const string TAG = "DelegatingWebClient";

		public DelegatingWebViewClient()
		{
			IsConnected = true;
		}
		public DelegatingWebViewClient(bool connected)
		{
			IsConnected = connected;
		}

		public virtual bool IsConnected { get; set; }

		public bool HardRefresh { get; set; } = false;

		/// <summary>
		/// Fires upon page finished loading
		/// </summary>
		public event EventHandler<WebViewLoadedEventArgs> PageFinished;

		/// <summary>
		/// Fires upoon page starting to load
		/// Favicon might be blank on this event
		/// </summary>
		public event EventHandler<WebViewPageStartedEventArgs> PageStarted;

		/// <summary>
		/// Fires when a non-fatal error occurs
		/// </summary>
		public event EventHandler<WebViewErrorEventArgs> ReceivedError;

		/// <summary>
		/// A delegate field, not an event. When it is set it replaces the base handling entirely,
		/// so it takes over answering the SslErrorHandler.
		/// </summary>
		public Action<WebView, SslErrorHandler, SslError> ReceivedSslError;

		public event EventHandler<WebViewUrlEventArgs> NoActivityForUrl;

		public event EventHandler<WebViewPageSSLErrorEventArgs> PageSSLError;

		public event EventHandler<WebViewUrlEventArgs> ConnectionNeeded;

		/// <summary>
		/// Collects cache requests during a load; PageFinished handlers get this same bag instance,
		/// not a snapshot.
		/// </summary>
		protected ConcurrentBag<BaseCacheRequest> _cacheRequest = new ConcurrentBag<BaseCacheRequest>();

		public static readonly Regex DEFAULT_HANDLED_SCHEMES = new Regex(@"^((https?|file)://|(data|about):)", RegexOptions.IgnoreCase);

		/// <summary>
		/// Keys are page URLs that already have a ConnectionNeeded post queued, so repeated misses
		/// for one page raise the event once per post.
		/// </summary>
		protected ConcurrentDictionary<string, bool> mPagesNeedingConnection = new ConcurrentDictionary<string, bool>();

		/// <summary>
		/// URLs started since the last finished page, oldest first; the last entry is the newest
		/// page.
		/// </summary>
		protected List<string> mPagesLoading = new List<string>();

		protected Regex mHandledSchemes = DEFAULT_HANDLED_SCHEMES;
		public virtual Regex HandledSchemes { get { return mHandledSchemes; } set { mHandledSchemes = value; } }

		/// <summary>
		/// Called from the request-intercepting thread when a resource can't be served offline;
		/// raises ConnectionNeeded on the view's thread for the page, not for the resource.
		/// </summary>
		public virtual void OnConnectionNeeded(WebView view, string url)
		{
			string curUrl = url;
			// The list is locked, as this runs on the thread that intercepts requests.
			lock (mPagesLoading)
			if (mPagesLoading.Count > 0)
			{
				// An image missed while page A loads is reported as A; with an empty list the
				// resource URL itself is reported.
				curUrl = mPagesLoading[mPagesLoading.Count - 1];
			}
			// TryAdd fails while a post for this page is still pending, so a burst of misses
			// queues only one callback.
			if (mPagesNeedingConnection.TryAdd(curUrl, true))
			{
				if (ConnectionNeeded != null)
				{
					view.Post(() =>
					{
						// Removing the key before invoking lets a later miss for the same page
						// queue a new callback.
						if (mPagesNeedingConnection.TryRemove(curUrl, out _))
						{
							ConnectionNeeded?.Invoke(this, new WebViewUrlEventArgs(view, curUrl));
						}
					});
				}
			}

		}

		public override void OnPageFinished(WebView view, string url)
		{
			// Every page still being tracked counts as done once any page finishes.
			lock (mPagesLoading) mPagesLoading.Clear();
			if (PageFinished == null)
			{
				return;
			}
			PageFinished(this, new WebViewLoadedEventArgs(view, url, _cacheRequest));
		}

		public override void OnPageStarted(WebView view, string url, Bitmap favicon)
		{
			lock (mPagesLoading) mPagesLoading.Add(url);
			if (PageStarted == null)
			{
				return;
			}
			PageStarted(this, new WebViewPageStartedEventArgs(view, url, favicon));
		}

		[Obsolete("This event is used to support older API levels")]
		public override void OnReceivedError(WebView view, [GeneratedEnum] ClientError errorCode, string description, string failingUrl)
		{
			// At full progress the whole list is cleared; otherwise only the first matching
			// failing URL is removed and other loads stay tracked.
			if (view.Progress >= 100)
			{
				lock (mPagesLoading) mPagesLoading.Clear();
			}
			else
			{
				lock (mPagesLoading) mPagesLoading.Remove(failingUrl);
			}
			if (ReceivedError == null)
			{
				return;
			}
			ReceivedError(this, new WebViewErrorEventArgs(view, errorCode, description, failingUrl));
		}

		public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
		{
			// Subresource errors are dropped; main-frame errors go through the older overload so
			// one path updates the list and raises ReceivedError.
			if (request.IsForMainFrame)
			{
				OnReceivedError(view, error.ErrorCode, error.Description, request.Url.ToString());
			}
		}

		public override void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error)
		{
			TraceLog.Warn(TAG, "SSL Error on: {0} ({1})", error.Url, error.PrimaryError);
			if (ReceivedSslError == null)
			{
				base.OnReceivedSslError(view, handler, error);
			}
			else
			{
				ReceivedSslError(view, handler, error);
			}
			// A certificate error on a subresource doesn't match a tracked page URL, so only
			// page-level failures raise PageSSLError.
			if (mPagesLoading.Contains(error.Url))
			{
				OnPageSslError(view, error);
			}
		}

		public virtual void OnPageSslError(WebView view, SslError error)
		{
			// Posted so that handlers run on the view's thread.
			view.Post(() =>
			{
				if (PageSSLError == null)
				{
					return;
				}
				PageSSLError(this, new WebViewPageSSLErrorEventArgs(view, error));
			});
		}

		public virtual void OnNoActivityForUrl(WebView view, string url)
		{
			if (NoActivityForUrl == null)
			{
				return;
			}
			NoActivityForUrl(this, new WebViewUrlEventArgs(view, url));
		}

		/// <summary>
		/// Returning false lets the WebView load the URL itself; true means the URL was handled
		/// elsewhere or dropped.
		/// </summary>
		public override bool ShouldOverrideUrlLoading(WebView view, string url)
		{
			var handledSchemes = HandledSchemes;
			if (handledSchemes != null && handledSchemes.IsMatch(url))
			{
				return false;
			}
			if (GDHelper.HandleLink(view.Context, url))
			{
				return true;
			}
			try
			{
				// Any other scheme goes to whichever app accepts a browsable VIEW intent for it.
				var browserIntent = new Intent(Intent.ActionView);
				browserIntent.AddCategory(Intent.CategoryBrowsable);
				browserIntent.SetData(global::Android.Net.Uri.Parse(url));
				view.Context.StartActivity(browserIntent);
			}
			catch (ActivityNotFoundException)
			{
                TraceLog.Warn(TAG, "No activity found to handle: {0}", url);
                OnNoActivityForUrl(view, url);
			}
			// True even when no activity was found, so the WebView never tries to load an
			// unhandled scheme.
			return true;
		}

		/// <summary>
		/// Connectivity updates only change IsConnected; nothing is reloaded here.
		/// </summary>
		public void ConnectivityChanged(bool isAvailable)
		{
			IsConnected = isAvailable;
		}

	}

	public class JSEventArgs : EventArgs
	{
		public JSEventArgs()
		{

		}
		public JSEventArgs(string result) : this()
		{
			Result = result;
		}
		public string Result { get; set; }
	}

	public class WebViewEventArgs : EventArgs
	{
		public WebViewEventArgs()
		{

		}
		public WebViewEventArgs(WebView webview) : this()
		{
			WebView = webview;
		}
		public WebView WebView { get; set; }
	}

	public class WebViewPageSSLErrorEventArgs : WebViewEventArgs
	{
		public WebViewPageSSLErrorEventArgs()
		{

		}
		public WebViewPageSSLErrorEventArgs(WebView webView, SslError error) : base(webView)
		{
			SslError = error;
		}
		public SslError SslError { get; set; }
	}

	public class WebViewUrlEventArgs : WebViewEventArgs
	{
		public WebViewUrlEventArgs()
		{

		}
		public WebViewUrlEventArgs(WebView webview, string url) : base(webview)
		{
			Url = url;
		}
		public string Url { get; set; }

	}

	/// <summary>
	/// CacheRequest holds the requests collected during the load that just finished.
	/// </summary>
	public class WebViewLoadedEventArgs : WebViewUrlEventArgs
	{
		public WebViewLoadedEventArgs(WebView webview, string url, ConcurrentBag<BaseCacheRequest> cacheRequest) : base(webview, url)
		{
			CacheRequest = cacheRequest;
		}

		public ConcurrentBag<BaseCacheRequest> CacheRequest { get; set; }
		
	}

	public class WebViewPageStartedEventArgs : WebViewUrlEventArgs
	{
		public WebViewPageStartedEventArgs()
		{

		}
		public WebViewPageStartedEventArgs(WebView webview, string url, Bitmap favicon) : base(webview, url)
		{
			Favicon = favicon;
		}

		public Bitmap Favicon { get; set; }
	}

	public class WebViewErrorEventArgs : WebViewEventArgs
	{
		public WebViewErrorEventArgs()
		{

		}
		public WebViewErrorEventArgs(WebView webview, ClientError errorCode, string description, string failingUrl) : base(webview)
		{
			ErrorCode = errorCode;
			Description = description;
			FailingUrl = failingUrl;
		}

		public ClientError ErrorCode { get; set; }

		public string Description { get; set; }

		public string FailingUrl { get; set; }
	}
}
