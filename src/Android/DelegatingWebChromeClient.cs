using System;

using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace GaldaLin.TouchApp.Viewer.Android
{
	/// <summary>
	/// A <see cref="global::Android.Webkit.WebChromeClient"/> that hands the page's requests to
	/// events and callbacks instead of child classes. Full-screen video is shown in the frame
	/// given to the constructor.
	/// </summary>
	public class DelegatingWebChromeClient : WebChromeClient
	{
		private readonly FrameLayout mFrame;
		private View mCustomView;
		private ICustomViewCallback mCustomViewCallback;

		public DelegatingWebChromeClient(FrameLayout frame)
		{
			mFrame = frame;
		}

		/// <summary>
		/// Fires when full-screen video is shown in the frame
		/// </summary>
		public event EventHandler<ViewEventArgs> CustomViewShown;

		/// <summary>
		/// Fires when full-screen video is taken out of the frame
		/// </summary>
		public event EventHandler CustomViewHidden;

		public event EventHandler<WebViewProgressEventArgs> ProgressChanged;

		/// <summary>
		/// Answers a request for a new window; true when the transport message got a web view.
		/// </summary>
		public Func<WebView, bool, bool, Message, bool> OnCreateWindowCallback;

		/// <summary>
		/// File chooser of WebViews before API 21 (upload callback, accept type, capture).
		/// </summary>
		public Action<IValueCallback, Java.Lang.String, Java.Lang.String> OpenFileChooserCallBack;

		/// <summary>
		/// File chooser from API 21; true when a chooser was shown and will answer the callback.
		/// </summary>
		public Func<WebView, IValueCallback, FileChooserParams, bool> OnFileChooserCallBack;

		public Action<DelegatingWebChromeClient, string, GeolocationPermissions.ICallback> GeolocationPermissionsShowPrompt;

		public Action<DelegatingWebChromeClient> GeolocationPermissionsHidePrompt;

		public bool IsCustomViewShowing { get { return mCustomView != null; } }

		public override void OnShowCustomView(View view, ICustomViewCallback callback)
		{
			mCustomView = view;
			mCustomViewCallback = callback;
			mFrame.AddView(view, new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
			CustomViewShown?.Invoke(this, new ViewEventArgs(view));
		}

		/// <summary>
		/// Called by the WebView when the video leaves full screen, and by the app to end it; the
		/// WebView is told through the callback it gave.
		/// </summary>
		public override void OnHideCustomView()
		{
			if (mCustomView == null)
			{
				return;
			}
			mFrame.RemoveView(mCustomView);
			mCustomViewCallback.OnCustomViewHidden();
			mCustomView = null;
			mCustomViewCallback = null;
			CustomViewHidden?.Invoke(this, EventArgs.Empty);
		}

		public override void OnProgressChanged(WebView view, int newProgress)
		{
			ProgressChanged?.Invoke(this, new WebViewProgressEventArgs(view, newProgress));
		}

		public override bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Message resultMsg)
		{
			if (OnCreateWindowCallback == null)
			{
				return base.OnCreateWindow(view, isDialog, isUserGesture, resultMsg);
			}
			return OnCreateWindowCallback(view, isDialog, isUserGesture, resultMsg);
		}

		/// <summary>
		/// Not part of the public API: WebViews of API 16 to 20 call it by its Java name.
		/// </summary>
		[Java.Interop.Export("openFileChooser")]
		public void OpenFileChooser(IValueCallback uploadMsg, Java.Lang.String acceptType, Java.Lang.String capture)
		{
			OpenFileChooserCallBack?.Invoke(uploadMsg, acceptType, capture);
		}

		public override bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams)
		{
			if (OnFileChooserCallBack == null)
			{
				return base.OnShowFileChooser(webView, filePathCallback, fileChooserParams);
			}
			return OnFileChooserCallBack(webView, filePathCallback, fileChooserParams);
		}

		public override void OnGeolocationPermissionsShowPrompt(string origin, GeolocationPermissions.ICallback callback)
		{
			if (GeolocationPermissionsShowPrompt == null)
			{
				base.OnGeolocationPermissionsShowPrompt(origin, callback);
				return;
			}
			GeolocationPermissionsShowPrompt(this, origin, callback);
		}

		public override void OnGeolocationPermissionsHidePrompt()
		{
			if (GeolocationPermissionsHidePrompt == null)
			{
				base.OnGeolocationPermissionsHidePrompt();
				return;
			}
			GeolocationPermissionsHidePrompt(this);
		}
	}

	public class ViewEventArgs : EventArgs
	{
		public ViewEventArgs(View view)
		{
			View = view;
		}
		public View View { get; set; }
	}

	public class WebViewProgressEventArgs : WebViewEventArgs
	{
		public WebViewProgressEventArgs(WebView webView, int newProgress) : base(webView)
		{
			NewProgress = newProgress;
		}
		public int NewProgress { get; set; }
	}
}
