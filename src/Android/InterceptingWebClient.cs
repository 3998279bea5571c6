using System;
using Android.Webkit;
using System.Linq;
using AppCore;
using System.Collections.Generic;
using System.IO;
using Android.OS;
using GaldaLin.TouchApp.Viewer.Utils;

namespace GaldaLin.TouchApp.Viewer.Android
{

    /// <summary>
    /// A class to allow the interception of web requests on <see cref="global::Android.Webkit.WebResourceResponse"/>
    /// Will pull from an offline cache based on the current Filesystem Cache
    /// </summary>
    public class InterceptingWebClient : DelegatingWebViewClient
    {

        private const string TAG = "InterceptingWebClient";

        public InterceptingWebClient()
        { }
        public InterceptingWebClient(bool isConnected) : base(isConnected)
        { }

        public override WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request)
        {
            // Only GET requests served from cache; a null return lets the WebView fetch from the
            // network.
            if (!Cache.Instance.Enabled || request.Method.ToUpperInvariant() != "GET")
            {
                return null;
            }
            var ret = DoRequest(request.Url.ToString(), request.RequestHeaders);
            // A cache miss while offline cannot be served, so the page is reported as needing a
            // connection.
            if (ret == null && !IsConnected)
            {
                OnConnectionNeeded(view, request.Url.ToString());
            }
            return ret;
        }

        [Obsolete("This method is obsoleted in later APIs, it exists to support older API levels")]
        public override WebResourceResponse ShouldInterceptRequest(WebView view, string url)
        {
            if (!Cache.Instance.Enabled)
            {
                return null;
            }

            var ret = DoRequest(url);
            if (ret == null && !IsConnected)
            {
                OnConnectionNeeded(view, url);
            }
            return ret;
        }

        protected virtual WebResourceResponse DoRequest(string url, IDictionary<string, string> requestHeaders = null)
        {
            Stream stream = null;

            if (url == null) return null;
            if (!url.StartsWith("http:") && !url.StartsWith("https:")) return null;
            if (!System.Uri.IsWellFormedUriString(url, UriKind.Absolute)) return null;

            // Check the url against the in-memory data structure of the cache.
            var uri = new System.Uri(url, UriKind.Absolute);
            IFileData obj;
            // Keyed by absolute Uri, so a URL differing only in text form that Uri normalises to
            // the same value hits the same entry.
            if (!Cache.Instance.ResponseFileMap.TryGetValue(uri, out obj))
            {
                // If we don't have a cache for that resource then we should add
                // it to the cachingList so the resource can be cached by bottle caps.
                _cacheRequest?.Add(new CacheRequest(uri));
                return null;
            }

            // We DO have the resource, so lets do some verifications.
            if (IsConnected)
            {
                // We're online so we need to make sure we should return the cached asset.
                var ce = new FastCacheInfo(obj);
                // Online, the cached copy is used only if it has cache headers, is cacheable, is
                // fresh, and no hard refresh is asked; otherwise it is queued for update and the
                // network serves it. Offline, any cached copy is served however stale.
                if (HardRefresh || !ce.HasCacheHeaders || !ce.IsCacheable || !ce.IsFresh)
                {
                    // The resource is stale, so queue it for an update and let the web serve it.
                    _cacheRequest?.Add(new CacheUpdateRequest(obj));
                    return null;
                }
            }

            // We either don't have internet connectivity or we have a fresh copy, so serve what's in the cache
            try
            {
                stream = Cache.Instance.GetData(obj.Path);
                //Fallback to web
                if (stream == null) return null;
            }
            catch (IOException)
            {
                TraceLog.Error(TAG, "Unable to get data from cache file for {0}, deferring to web", obj.Path);
                return null;
            }
            catch (Java.IO.IOException)
            {
                TraceLog.Error(TAG, "Unable to get data from cache file for {0}, deferring to web", obj.Path);
                return null;
            }
            // Return the cached response.
            var mimeType = MIMEUtils.TrimCharEncoding(obj.ContentType, out var encoding);
            // Content types without a charset are served as UTF-8.
            if (encoding == null)
                encoding = "utf-8";
            // The status and headers constructor exists from API 21; older levels only get type,
            // encoding and body.
            if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                var headers = obj.Headers as IDictionary<string, string>;
                if(headers == null)
                {
                    TraceLog.Warn(TAG, "Manually creating Header dictionary, this should not happen often (response for {0})", obj.ResponseUri);
                    headers = obj.Headers.ToDictionary((kvp) => kvp.Key, (kvp) => kvp.Value);
                }
                return new WebResourceResponse(mimeType, encoding, 200, "OK", headers, stream);
            }
            return new WebResourceResponse(mimeType, encoding, stream);
        }

        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);
            // Replaced after the base call so PageFinished handlers receive the bag of this page's
            // requests, and the next page starts with an empty one.
            _cacheRequest = new System.Collections.Concurrent.ConcurrentBag<BaseCacheRequest>();
        }

    }
}
