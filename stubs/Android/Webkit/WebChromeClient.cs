// Stand-in for Android's WebChromeClient and the callbacks and listeners a page's requests come with.
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.Webkit
{
    public partial class WebChromeClient : Java.Lang.Object
    {
        public virtual void OnProgressChanged(WebView view, int newProgress) { }
        public virtual void OnShowCustomView(View view, ICustomViewCallback callback) { }
        public virtual void OnHideCustomView() { }
        public virtual bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Message resultMsg) => false;
        public virtual bool OnShowFileChooser(WebView webView, IValueCallback filePathCallback, FileChooserParams fileChooserParams) => false;
        public virtual void OnGeolocationPermissionsShowPrompt(string origin, GeolocationPermissions.ICallback callback) { }
        public virtual void OnGeolocationPermissionsHidePrompt() { }

        public partial interface ICustomViewCallback
        {
            void OnCustomViewHidden();
        }

        public partial class FileChooserParams : Java.Lang.Object
        {
            readonly string[] acceptTypes;

            public FileChooserParams(params string[] acceptTypes) { this.acceptTypes = acceptTypes; }

            public string[] GetAcceptTypes() => acceptTypes;

            // As on a device: the first accept type, else any.
            public Intent CreateIntent() => new Intent(Intent.ActionGetContent).AddCategory(Intent.CategoryOpenable)
                .SetType(acceptTypes.Length > 0 && !string.IsNullOrEmpty(acceptTypes[0]) ? acceptTypes[0] : "*/*");

            public static Android.Net.Uri[] ParseResult(int resultCode, Intent data) =>
                resultCode == (int)Android.App.Result.Ok && data?.Data != null ? new[] { data.Data } : null;
        }
    }

    public partial interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public partial class GeolocationPermissions : Java.Lang.Object
    {
        public partial interface ICallback
        {
            void Invoke(string origin, bool allow, bool retain);
        }
    }

    public partial interface IDownloadListener
    {
        void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength);
    }
}
