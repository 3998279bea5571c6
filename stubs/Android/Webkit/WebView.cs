// Stand-in for Android's WebView and WebSettings: no renderer; a load runs through the clients as a device calls them and keeps the page text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Android.Content;
using Android.Host;
using Android.Net.Http;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Webkit
{
    public partial class WebView : ViewGroup
    {
        const string AssetPrefix = "file:///android_asset/";
        WebViewClient client;
        WebChromeClient chrome;
        IDownloadListener downloadListener;
        readonly List<string> history = new List<string>();
        int index = -1, loads;
        PageCallback geolocation;

        public WebView(Context context) : base(context) { }
        public WebView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public WebSettings Settings { get; } = new WebSettings();
        public string Url => index < 0 ? null : history[index];
        public string OriginalUrl => Url;
        public int Progress { get; private set; }
        public bool NetworkAvailable { get; private set; } = true;
        public bool Paused { get; private set; }
        public bool TimersPaused { get; private set; }

        // Stand-in only: the text of the page shown (a device's error page gives the error), the "javascript:" urls loaded and
        // the scripts evaluated.
        public string PageText { get; private set; }
        public List<string> JavascriptUrls { get; } = new List<string>();
        public List<string> Scripts { get; } = new List<string>();

        public void SetWebViewClient(WebViewClient client) => this.client = client;
        public void SetWebChromeClient(WebChromeClient client) => chrome = client;
        public void SetDownloadListener(IDownloadListener listener) => downloadListener = listener;
        public void SetNetworkAvailable(bool networkUp) => NetworkAvailable = networkUp;
        public void OnPause() => Paused = true;
        public void OnResume() => Paused = false;
        public void PauseTimers() => TimersPaused = true;
        public void ResumeTimers() => TimersPaused = false;
        // Pages are fetched without an HTTP cache, so there is nothing to clear.
        public void ClearCache(bool includeDiskFiles) { }
        public void Destroy() { client = null; chrome = null; downloadListener = null; history.Clear(); index = -1; }

        // No script engine: the script is only recorded, and no result comes back.
        public void EvaluateJavascript(string script, IValueCallback resultCallback) => Scripts.Add(script);

        public void LoadUrl(string url)
        {
            if (url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
                JavascriptUrls.Add(url);
            else
                Load(url, () => { history.RemoveRange(index + 1, history.Count - index - 1); history.Add(url); index++; });
        }

        public void Reload() { if (index >= 0) Load(history[index], () => { }); }
        public bool CanGoBack() => index > 0;
        public void GoBack() { if (CanGoBack()) Load(history[index - 1], () => index--); }

        // A load the app starts while another runs (from a client callback) replaces it, as on a device.
        void Load(string url, Action commit)
        {
            int load = ++loads;
            if (geolocation != null && !geolocation.Answered)
            {
                geolocation = null;
                chrome?.OnGeolocationPermissionsHidePrompt();
            }
            Progress = 10;
            client?.OnPageStarted(this, url, null);
            var response = load == loads ? client?.ShouldInterceptRequest(this, new MainFrameRequest(url)) : null;
            if (load != loads)
                return;
            try
            {
                PageText = response != null ? Read(response.Data) : Open(url);
                commit();
            }
            catch (PageException e) when (e.Ssl.HasValue)
            {
                client?.OnReceivedSslError(this, new SslErrorHandler(), new SslError(e.Ssl.Value, url));
            }
            catch (PageException e)
            {
                commit();
                PageText = e.Message;
                client?.OnReceivedError(this, new MainFrameRequest(url), new WebResourceError(e.Error, e.Message));
            }
            if (load != loads)
                return;
            Progress = 100;
            chrome?.OnProgressChanged(this, 100);
            if (load == loads)
                client?.OnPageFinished(this, url);
        }

        string Open(string url)
        {
            if (url.StartsWith("about:"))
                return "";
            if (url.StartsWith("file:"))
            {
                try
                {
                    return Read(url.StartsWith(AssetPrefix) ? Context.Assets.Open(System.Uri.UnescapeDataString(url.Substring(AssetPrefix.Length)))
                        : File.OpenRead(new System.Uri(url).LocalPath));
                }
                catch (Exception) { throw new PageException(ClientError.FileNotFound, "net::ERR_FILE_NOT_FOUND"); }
            }
            if (!url.StartsWith("http:") && !url.StartsWith("https:"))
                throw new PageException(ClientError.UnsupportedScheme, "net::ERR_UNKNOWN_URL_SCHEME");
            if (!Device.Network)
                throw new PageException(ClientError.HostLookup, "net::ERR_INTERNET_DISCONNECTED");

            SslErrorType? ssl = null;
            var handler = new HttpClientHandler();
            handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
            {
                // The primary error is the gravest, as on a device: untrusted, then host mismatch, then expired.
                if (errors != SslPolicyErrors.None)
                    ssl = chain.ChainStatus.Any(s => s.Status != X509ChainStatusFlags.NotTimeValid) ? SslErrorType.Untrusted
                        : errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) ? SslErrorType.Idmismatch : SslErrorType.Expired;
                return errors == SslPolicyErrors.None;
            };
            using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) })
            {
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgentString);
                try
                {
                    using (var response = http.Send(request))
                        return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
                catch (HttpRequestException e) when (ssl.HasValue) { throw new PageException(e.Message, ssl.Value); }
                catch (HttpRequestException e) { throw new PageException(ClientError.Connect, e.Message); }
                catch (TaskCanceledException) { throw new PageException(ClientError.Timeout, "net::ERR_TIMED_OUT"); }
            }
        }

        static string Read(Stream data)
        {
            if (data == null)
                return "";
            using (var reader = new StreamReader(data))
                return reader.ReadToEnd();
        }

        // Stand-in calls: what a page causes.

        // A tap on a link. With no client a device hands the link to another app.
        public void TapLink(string url)
        {
            if (client == null)
                Context.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)));
            else if (!client.ShouldOverrideUrlLoading(this, url))
                LoadUrl(url);
        }

        // A link that opens a new window (target="_blank"); without multiple-window support it loads here. True when the chrome
        // client made a window; that window then gets the link.
        public bool RequestNewWindow(string url)
        {
            if (!Settings.SupportMultipleWindows())
            {
                TapLink(url);
                return false;
            }
            var message = Message.Obtain(new Handler(m => ((WebViewTransport)m.Obj).WebView?.TapLink(url)));
            message.Obj = new WebViewTransport();
            return chrome != null && chrome.OnCreateWindow(this, false, true, message);
        }

        // The page asks for the location; the answer lands in the returned callback. A load before the answer hides the prompt.
        public PageCallback RequestGeolocation(string origin)
        {
            geolocation = new PageCallback();
            chrome?.OnGeolocationPermissionsShowPrompt(origin, geolocation);
            return geolocation;
        }

        // An <input type="file">; the chosen value lands in the returned callback (null at once when the client shows no chooser).
        public PageCallback RequestFileChooser(params string[] acceptTypes)
        {
            var callback = new PageCallback();
            if (chrome == null || !chrome.OnShowFileChooser(this, callback, new WebChromeClient.FileChooserParams(acceptTypes)))
                callback.OnReceiveValue(null);
            return callback;
        }

        // A link the server answers with a download.
        public void StartDownload(string url, string mimeType, long contentLength) =>
            downloadListener?.OnDownloadStart(url, Settings.UserAgentString, "", mimeType, contentLength);

        // A video enters full screen; the callback records when the app ends it.
        public PageCallback EnterFullScreen()
        {
            var callback = new PageCallback();
            chrome?.OnShowCustomView(new FrameLayout(Context), callback);
            return callback;
        }

        public partial class WebViewTransport : Java.Lang.Object
        {
            public WebView WebView { get; set; }
        }

        class MainFrameRequest : Java.Lang.Object, IWebResourceRequest
        {
            public MainFrameRequest(string url) { Url = Android.Net.Uri.Parse(url); }
            public Android.Net.Uri Url { get; }
            public string Method => "GET";
            public IDictionary<string, string> RequestHeaders { get; } = new Dictionary<string, string>();
            public bool IsForMainFrame => true;
        }

        class PageException : Exception
        {
            public PageException(ClientError error, string description) : base(description) { Error = error; }
            public PageException(string description, SslErrorType ssl) : base(description) { Ssl = ssl; }
            public ClientError Error { get; }
            public SslErrorType? Ssl { get; }
        }
    }

    // Stand-in only: the answer the app gives a page (file chooser value, geolocation answer, end of full screen).
    public class PageCallback : Java.Lang.Object, IValueCallback, GeolocationPermissions.ICallback, WebChromeClient.ICustomViewCallback
    {
        public bool Answered { get; private set; }
        public Java.Lang.Object Value { get; private set; }
        public bool Allow { get; private set; }
        public bool Retain { get; private set; }
        public void OnReceiveValue(Java.Lang.Object value) { Value = value; Answered = true; }
        public void Invoke(string origin, bool allow, bool retain) { Allow = allow; Retain = retain; Answered = true; }
        public void OnCustomViewHidden() => Answered = true;
    }

    public partial class WebSettings : Java.Lang.Object
    {
        string userAgent;
        bool supportZoom = true, supportMultipleWindows;

        public bool JavaScriptEnabled { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; } = true;
        public bool UseWideViewPort { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool DatabaseEnabled { get; set; }
        public string DatabasePath { get; set; }
        // null gives the default back, as on a device.
        public string UserAgentString { get => userAgent ?? GetDefaultUserAgent(null); set => userAgent = value; }

        // Kept for tests: values given through Set methods that have no getter on a device.
        public bool AppCacheEnabled { get; private set; }
        public string AppCachePath { get; private set; }
        public bool GeolocationEnabled { get; private set; } = true;
        public string GeolocationDatabasePath { get; private set; }

        public bool SupportZoom() => supportZoom;
        public void SetSupportZoom(bool support) => supportZoom = support;
        public bool SupportMultipleWindows() => supportMultipleWindows;
        public void SetSupportMultipleWindows(bool support) => supportMultipleWindows = support;
        public void SetAppCacheEnabled(bool flag) => AppCacheEnabled = flag;
        public void SetAppCachePath(string appCachePath) => AppCachePath = appCachePath;
        public void SetGeolocationEnabled(bool flag) => GeolocationEnabled = flag;
        public void SetGeolocationDatabasePath(string databasePath) => GeolocationDatabasePath = databasePath;

        public static string GetDefaultUserAgent(Context context) =>
            $"Mozilla/5.0 (Linux; Android {Build.VERSION.Release}; {Build.Model}; wv) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Mobile Safari/537.36";
    }
}
