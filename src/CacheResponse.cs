using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using Android.Content;
using Android.OS;

namespace GaldaLin.TouchApp.Viewer
{
    /// <summary>
    /// A server response (immediate or redirected) to be stored in the cache
    /// </summary>
    public class CacheResponse
    {
        private const string TAG = "CacheResponse";

        /// <summary>
        /// When this response was retrieved (UTC)
        /// </summary>
        public readonly DateTimeOffset DateRetrieved = DateTimeOffset.UtcNow;

        /// <summary>
        /// Create a CachedResponse with the given headers and response data (optional)
        /// </summary>
        /// <param name="requestUri">The Request Uri this response is for (will become a key in the RequestResponseMap)</param>
        /// <param name="statusCode">The HTTP status code of the response</param>
        /// <param name="headers">The key/value headers of the response. A copy of the headers will be taken.</param>
        /// <param name="responseStream">Optional stream of response data. Note if the statusCode indicates an "unhappy" response status (not 2xx) 
        /// the stream will be ignored. A copy of the stream will be made to a temp file and the passed in stream closed on exit. Caller responsible 
        /// for the stream</param>
        /// <param name="responseUri">Optional: the Response URI for the response. By passing this in, it means the request was redirected. 
        /// If not specified, will be considered to be the same as requestUri</param>
        public CacheResponse(Uri requestUri, HttpStatusCode statusCode, IDictionary<String, String> headers, Stream responseStream = null, Uri responseUri = null)
        {
            if (requestUri == null)
            {
                throw new ArgumentNullException("requestUri");
            }
            else if (!requestUri.IsAbsoluteUri)
            {
                throw new ArgumentOutOfRangeException("requestUri", requestUri, "Request Uri must be absolute");
            }
            else if (responseUri != null &&
                     !responseUri.IsAbsoluteUri)
            {
                throw new ArgumentOutOfRangeException("responseUri", responseUri, "Response Uri if specified, must be absolute");
            }
            else if (headers == null)
            {
                throw new ArgumentNullException("headers");
            }

            int statusInt = (int)statusCode;

            // Only 2xx bodies are cached. A redirect or error body is dropped here, so TempFile
            // stays null.
            if (statusInt < 200 || statusInt >= 300)
            {
                // Ignore response stream for everything except Http Status 2xx
                responseStream = null;
            }

            // This copies the headers, so later changes to the caller's dictionary do not affect
            // this response. Keys that the comparer treats as equal make this constructor throw
            // ArgumentException.
            Headers = new Dictionary<String, String>(headers, FileData.HEADER_COMPARER);

            Initialize(requestUri, statusCode, responseStream, responseUri);
        }

        /// <summary>
        /// Create a CachedResponse from the given HttpWebResponse. 
        /// The response is closed once its data has been copied.
        /// </summary>
        /// <param name="requestUri">The initiated request Uri</param>
        /// <param name="httpResponse">The HttpWebResponse object to copy status, headers and response stream from 
        /// (if the status indicates there is a response body)</param>
        public CacheResponse(Uri requestUri, HttpWebResponse httpResponse)
        {
            if (requestUri == null)
            {
                throw new ArgumentNullException("requestUri");
            }
            else if (!requestUri.IsAbsoluteUri)
            {
                throw new ArgumentOutOfRangeException("requestUri", requestUri, "Request Uri must be absolute");
            }
            else if (httpResponse == null)
            {
                throw new ArgumentNullException("httpResponse");
            }

            Stream responseStream = null;

            int statusInt = (int)httpResponse.StatusCode;

            if (statusInt >= 200 && statusInt < 300)
            {
                // Http standard Ok Status
                try
                {
                    // GetResponseStream throws ProtocolViolationException when there is no
                    // response stream. That case is treated as a response without content.
                    responseStream = httpResponse.GetResponseStream();
                }
                catch (ProtocolViolationException)
                {
                    responseStream = null;
                }
            }

            Headers = ConvertWebHeaders(httpResponse.Headers);

            // Initialize copies the stream into the temp file, so it must run before Close ends
            // the response and its stream.
            try
            {
                Initialize(requestUri, httpResponse.StatusCode, responseStream, httpResponse.ResponseUri);
            }
            finally
            {
                httpResponse.Close();
            }
        }

        /// <summary>
        /// The response Request Uri as passed into the constructor
        /// </summary>
        public Uri RequestUri { get; protected set; }

        /// <summary>
        /// The final Response Uri where the response content was found (the last response URI after redirect(s))
        /// </summary>
        public Uri ResponseUri { get; protected set; }

        /// <summary>
        /// Whether or not the request/response caused a redirect. 
        /// </summary>
        public bool WasRedirected { get; protected set; }

        /// <summary>
        /// The response status code
        /// </summary>
        public HttpStatusCode StatusCode { get; protected set; }

        /// <summary>
        /// The headers of the response (copied into a new dictionary where keys are case-insensitive)
        /// </summary>
        public IDictionary<String, String> Headers { get; protected set; }

        /// <summary>
        /// The response content, copied to a temporary cache file
        /// </summary>
        public TempCacheFile TempFile { get; protected set; }

        /// <summary>
        /// Initialize fields and properties given constructor arguments
        /// </summary>
        /// <param name="requestUri"></param>
        /// <param name="statusCode"></param>
        /// <param name="responseStream"></param>
        /// <param name="responseUri"></param>
        private void Initialize(Uri requestUri, HttpStatusCode statusCode, Stream responseStream, Uri responseUri)
        {
            RequestUri = requestUri;

            if (responseStream == null)
            {
                TempFile = null;
            }
            else
            {
                TempFile = new TempCacheFile(responseStream);
            }

            StatusCode = statusCode;

            if (responseUri != null)
            {
                ResponseUri = responseUri;
            }
            else
            {
                // With no response URI given, the request is treated as not redirected.
                ResponseUri = requestUri;
            }

            // This uses Uri equality, not reference equality, so an unredirected response compares
            // equal even when responseUri was passed as a separate instance.
            WasRedirected = RequestUri != ResponseUri;
        }

        /// <summary>
        /// Convert the webHeaders to a dictionary with case-insensitive keys
        /// </summary>
        /// <param name="webHeaders">HttpWebResponse headers</param>
        /// <returns></returns>
        protected virtual IDictionary<String, String> ConvertWebHeaders(WebHeaderCollection webHeaders)
        {
            if (webHeaders == null)
            {
                throw new ArgumentNullException("webHeaders");
            }

            Dictionary<String, String> returnDict = new Dictionary<String, String>(webHeaders.Count, FileData.HEADER_COMPARER);

            foreach (string key in webHeaders.AllKeys)
            {
                // Assigning by indexer lets a later key that is equal under the comparer overwrite
                // an earlier one instead of throwing. A multi-valued header arrives as one
                // comma-joined string.
                returnDict[key] = webHeaders[key];
            }

            return returnDict;
        }

        /// <summary>
        /// Add a new FileMap entry for this request/response. If successfull, the response content (TempFile) will be nulled out.
        /// </summary>
        /// <param name="includeFile">Whether or not to include the file marshalled to the Response File Map</param>
        /// <returns>Whether or not the FileMap was updated</returns>
        public virtual bool AddOrUpdateFileMap(bool includeFile = true)
        {
            int statusAsInt = (int)StatusCode;

            // Checking for 2xx (Success 200, NonAuthoritative 203, NoContent 204, ResetContent 205, PartialContent 206) 
            // and 304 (NotModified) only
            if (statusAsInt < 200 || statusAsInt > 299 && statusAsInt != 304)
            {
                throw new InvalidOperationException(String.Format("Cannot add/update response with code {0:D} {0:G}", StatusCode));
            }

            Cache cache = Cache.Instance;
            // A URI that is a key in RequestResponseMap must not also get a file entry, or one URI
            // would resolve two ways.
            if (cache.RequestResponseMap.ContainsKey(ResponseUri))
            {
                throw new InvalidOperationException(String.Format("Cannot add {0} to ResponseFileMap as it already exists in the RequestResponseMap", ResponseUri));
            }

            IFileData oldData;
            String newRelPath = null;

            if (includeFile &&
                statusAsInt != 304 && // Not Modified -- no new content to update
                TempFile != null)
            {
                newRelPath = TempFile.MoveToNewCacheFile(ResponseUri); // Save the new Temp file to a cache file

                // Clear TempFile once its content has gone to a cache file, so a later
                // DeleteTemporaryFile does not touch it.
                TempFile = null;
            }

            if (cache.ResponseFileMap.TryGetValue(ResponseUri, out oldData))
            {
                return DoUpdateFileMap(newRelPath, oldData);
            }
            else if (newRelPath == null)
            {
                // A first entry needs content. A 304 or bodiless 2xx for a URI with no existing
                // entry cannot create one.
                throw new InvalidOperationException("Cannot add entry to ResponseFileMap, no data is available and there is no existing entry to update");
            }
            else
            {
                FileData newData = new FileData(newRelPath, ResponseUri, Headers, DateRetrieved, false);

                // TryAdd returns false when the key was added after the TryGetValue check above.
                if (!cache.ResponseFileMap.TryAdd(ResponseUri, newData))
                {
                    // If line above fails, another thread has entered data since we checked for the key's existence above
                    TraceLog.Warn(TAG, "Unable to add {0} cache entry, entry was changed/added on another thread", ResponseUri);
                    AppCore.FileSys.DeleteFile(Path.Combine(Cache.CachePath, newRelPath));

                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Replace the FileData used for a Response Uri. If existing data is not provided or has been updated between the callers check and 
        /// this update process, the update is cancelled and false returned.
        /// </summary>
        /// <param name="oldData">The existing FileData, required because another thread on the same process may have updated/made changes to the cache.</param>
        /// <param name="includeFile">Whether or not the temp file downloaded should be persisted to disk</param>
        /// <returns>Whether or not the cache was updated</returns>
        public virtual bool UpdateFileMap(IFileData oldData, bool includeFile = true)
        {
            if (oldData == null)
            {
                throw new ArgumentNullException("oldData");
            }
            else if (oldData.ResponseUri != ResponseUri)
            {
                throw new ArgumentOutOfRangeException("oldData", oldData, "Data passed in to check for update does not match current ResponseUri");
            }

            int statusAsInt = (int)StatusCode;

            // Checking for 2xx (Success 200, NonAuthoritative 203, NoContent 204, ResetContent 205, PartialContent 206) 
            // and 304 (NotModified) only
            if (statusAsInt < 200 || statusAsInt > 299 && statusAsInt != 304)
            {
                throw new InvalidOperationException(String.Format("Cannot update response with code {0:D} {0:G}", StatusCode));
            }

            Cache cache = Cache.Instance;

            if (cache.RequestResponseMap.ContainsKey(ResponseUri))
            {
                throw new InvalidOperationException(String.Format("Cannot update {0} to ResponseFileMap as it already exists in the RequestResponseMap", ResponseUri));
            }

            IFileData testOldData;
            if (!cache.ResponseFileMap.TryGetValue(ResponseUri, out testOldData))
            {
                // No previous entry for this Response URI, nothing to update
                return false;
            }
            else if (testOldData != oldData)
            {
                return false;
            }

            String newRelPath = null;

            if (includeFile &&
                statusAsInt != 304 && // Not Modified -- no new content to update
                TempFile != null)
            {
                newRelPath = TempFile.MoveToNewCacheFile(ResponseUri); // Save the new Temp file to a cache file

                TempFile = null;
            }

            return DoUpdateFileMap(newRelPath, oldData);
        }

        /// <summary>
        /// Completes the work for the main update; note oldData had best not be null
        /// </summary>
        /// <param name="newRelPath">New File Path of the cache entry</param>
        /// <param name="oldData">Old FileData of the entry. Must not be null</param>
        /// <returns>Whether or not the cache was updated</returns>
        private bool DoUpdateFileMap(String newRelPath, IFileData oldData)
        {
            Cache cache = Cache.Instance;

            IDictionary<String, String> combinedHeaders = this.Headers;
            if (StatusCode == HttpStatusCode.NotModified)
            {
                // Not Modified. If any old headers not present in passed in headers, transfer over
                combinedHeaders = oldData.Headers.ToDictionary(kvp => kvp.Key, kvp => kvp.Value, FileData.HEADER_COMPARER);

                foreach (KeyValuePair<String, String> kvp in this.Headers)
                {
                    combinedHeaders[kvp.Key] = kvp.Value;
                }
            }

            // With no new file (a 304, includeFile false or no content), the entry keeps pointing
            // at the existing cached file.
            FileData newData = new FileData(newRelPath ?? oldData.Path, ResponseUri, combinedHeaders, DateRetrieved, false);

            // TryUpdate only swaps if the stored value is still oldData. A concurrent change makes
            // this return false.
            if (!cache.ResponseFileMap.TryUpdate(ResponseUri, newData, oldData))
            {
                TraceLog.Warn(TAG, "Unable to update {0} cache entry, entry was changed on another thread", ResponseUri);
                if (newRelPath != null)
                    AppCore.FileSys.DeleteFile(Path.Combine(Cache.CachePath, newRelPath));

                return false;
            }

            // The old file is deleted only after the map points at the new path, and only when a
            // new file replaced it. A 304 keeps using oldData.Path, so that file must stay.
            if (newRelPath != null)
            {
                try
                {
                    // Try and delete the old cached file, if no longer used 
                    AppCore.FileSys.DeleteFile(Path.Combine(Cache.CachePath, oldData.Path));
                }
                catch (IOException)
                {
                    // Quietly ignore; we had a successful swap, but could not delete the old one
                }
            }

            return true;
        }

        /// <summary>
        /// If the response was redirected, add (or update) the entry in the RequestResponseMap. Client should 
        /// check AddOrUpdateFileMap, if it returned false, or if caller doesn't use AddOrUpdateFileMap at all. If it's desired to 
        /// intentionally force the RequestResponseMap entry (that is, it should not be removed when the file maps to it is available), 
        /// call this method after calling AddOrUpdateFileMap 
        /// </summary>
        public virtual void AddOrUpdateRedirect()
        {
            if (!WasRedirected)
            {
                // No redirect
                return;
            }

            Cache cache = Cache.Instance;

            // A Request URI that already has its own file entry cannot also be a redirect source.
            if (cache.ResponseFileMap.ContainsKey(RequestUri))
            {
                throw new InvalidOperationException(String.Format("Request Uri {0} exists in the ResponseFileMap. Cannot add entry to RequestResponseMap.", RequestUri));
            }

            Uri testResponseUri = ResponseUri;
            SpecialResponse specResponse = null;

            // Follow the redirect chain from ResponseUri. If any hop points back to RequestUri,
            // adding this entry would close a loop. Example: with B→C and C→A stored, adding A→B
            // walks B, then C, and reaches A, so it throws. The walk stops at a missing key or a
            // non-redirect entry.
            while (cache.RequestResponseMap.TryGetValue(testResponseUri, out specResponse))
            {
                if (specResponse.Type != SpecialResponseType.Redirect)
                {
                    break;
                }

                if (specResponse.NewUri == RequestUri)
                {
                    throw new InvalidOperationException(String.Format("Cannot add Redirect Response from {0} to {1}, would Result in a redirect loop", RequestUri, ResponseUri));
                }

                testResponseUri = specResponse.NewUri;
            }

            // The indexer overwrites any existing entry for RequestUri, so a changed redirect
            // target replaces the old one.
            cache.RequestResponseMap[RequestUri] = SpecialResponse.RedirectResponse(RequestUri, ResponseUri);
        }

        public void DeleteTemporaryFile()
        {
            // This can be called repeatedly. After the first call TempFile is null and nothing
            // more is deleted.
            if (TempFile != null)
            {
                TempFile.DeleteFile();
            }

            TempFile = null;
        }
    }
}
