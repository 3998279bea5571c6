// Stand-in for Android's WebViewClient and the request, response and error types a WebView hands it.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Graphics;
using Android.Net.Http;
using Android.OS;

namespace Android.Webkit
{
    public partial class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
        // As on a device: cancel, so the page does not load.
        public virtual void OnReceivedSslError(WebView view, SslErrorHandler handler, SslError error) => handler.Cancel();

        [Obsolete("deprecated")]
        public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }

        // A device hands main-frame errors on to the old form.
        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            if (request.IsForMainFrame)
                OnReceivedError(view, error.ErrorCode, error.Description, request.Url.ToString());
        }

        [Obsolete("deprecated")]
        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, string url) => null;

        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request) =>
            ShouldInterceptRequest(view, request.Url.ToString());
    }

    public partial interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
        string Method { get; }
        IDictionary<string, string> RequestHeaders { get; }
        bool IsForMainFrame { get; }
    }

    public partial class WebResourceResponse : Java.Lang.Object
    {
        public WebResourceResponse(string mimeType, string encoding, Stream data)
        {
            MimeType = mimeType;
            Encoding = encoding;
            Data = data;
        }

        /// <summary>
        /// Unlike Android, which throws an IllegalArgumentException for a status code outside 100
        /// to 599 or in the 300s, or for an empty reason phrase, this stub takes any values.
        /// </summary>
        public WebResourceResponse(string mimeType, string encoding, int statusCode, string reasonPhrase,
            IDictionary<string, string> responseHeaders, Stream data) : this(mimeType, encoding, data)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            ResponseHeaders = responseHeaders;
        }

        public string MimeType { get; set; }
        public string Encoding { get; set; }
        public Stream Data { get; set; }
        public int StatusCode { get; private set; } = 200;
        public string ReasonPhrase { get; private set; } = "OK";
        public IDictionary<string, string> ResponseHeaders { get; set; }
    }

    public partial class WebResourceError : Java.Lang.Object
    {
        public WebResourceError(ClientError errorCode, string description)
        {
            ErrorCode = errorCode;
            Description = description;
        }

        public ClientError ErrorCode { get; }
        public string Description { get; }
    }

    public enum ClientError
    {
        Unknown = -1, HostLookup = -2, UnsupportedAuthScheme = -3, Authentication = -4, ProxyAuthentication = -5, Connect = -6,
        Io = -7, Timeout = -8, RedirectLoop = -9, UnsupportedScheme = -10, FailedSslHandshake = -11, BadUrl = -12, File = -13,
        FileNotFound = -14, TooManyRequests = -15, UnsafeResource = -16
    }

    public partial class SslErrorHandler : Handler
    {
        // Stand-in only: whether the client cancelled the load.
        public bool Cancelled { get; private set; }
        public void Cancel() => Cancelled = true;
    }
}
