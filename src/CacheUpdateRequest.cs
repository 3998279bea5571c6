/*
 * Refreshes one existing cache entry with a conditional request built from the entry's stored
 * validators, then applies the response to the shared Cache. FileData holds the entry being
 * refreshed and is set to null once handled, so both MakeRequest and HandleResponseSync throw on a
 * second use.
 */
using System;
using System.Net;
using AppCore.Diagnostics;
using GaldaLin.TouchApp.Viewer.Utils;

namespace GaldaLin.TouchApp.Viewer
{
	public class CacheUpdateRequest : BaseCacheRequest
	{
		const string TAG = "CacheUpdateRequest";

		public CacheUpdateRequest (IFileData filedata) : base (filedata.ResponseUri)
		{
			FileData = filedata;
		}

		public IFileData FileData
		{
			get;
			protected set;
		}

		protected override HttpWebRequest MakeRequest ()
		{
			if (FileData == null)
				throw new InvalidOperationException ("CacheUpdateRequests can only be used once");
			
			HttpWebRequest webRequest                 = base.MakeRequest ();
			FastCacheInfo cacheInfo = new FastCacheInfo (FileData);
            // Validators are sent only for cacheable entries. LastModified becomes
            // If-Modified-Since and a non-blank ETag becomes If-None-Match, letting the server
            // answer 304.
            if (cacheInfo.IsCacheable) {
				if (cacheInfo.LastModified.HasValue) {
					webRequest.IfModifiedSince = cacheInfo.LastModified.Value.UtcDateTime;
				}
				if (!string.IsNullOrWhiteSpace (cacheInfo.ETag)) {
					webRequest.Headers.Set (HttpRequestHeader.IfNoneMatch, cacheInfo.ETag);
				}
			}
			return webRequest;
		}

		public override void HandleResponseSync (CacheResponse response)
		{
			if (FileData == null)
				throw new InvalidOperationException ("CacheUpdateRequests can only be used once");

			if (response == null) {
				FileData = null;
				return;
			}

			FileData newData = null;
			try {
				Cache cache = Cache.Instance;
				IFileData currentState;
                cache.ResponseFileMap.TryGetValue(FileData.ResponseUri, out currentState);

				// If the map entry was replaced or removed after this request was created, the
				// response is discarded.
				if (FileData.Equals(currentState) == false) {
					// Don't need to do anything, something has changed since the request was issued
					FileData = null;
					return;
				}

				switch(response.StatusCode) {

				case HttpStatusCode.NoContent: // 204
				case HttpStatusCode.BadRequest: // 400
					// Keep the old response, the database is now up to date in case we go offline
					break;

				// A 404 or 410 leaves the existing entry and file untouched.
				case HttpStatusCode.NotFound: // 404
				case HttpStatusCode.Gone: // 410
					break;

				case HttpStatusCode.NotModified: // 304
					// Update the file headers in the assets DB, file stays the same
					response.UpdateFileMap (FileData, false);
					break;

				case HttpStatusCode.OK:
					// Create the new file, and update the file & req DB's
					if (cache.ResponseFileMap.TryRemove(FileData.ResponseUri, out currentState)) 
					{
                        if (FileData.Equals(currentState) == false) {
                            cache.ResponseFileMap.TryAdd(currentState.ResponseUri, currentState);
                            break;
                        }
							
                        // The old file is deleted before the temp file is moved into its place.
                        // The new FileData keeps the same relative path and AlwaysUpdate flag but
                        // takes the new headers, URL and retrieval date. Without a temp file the
                        // entry is not re-added.
                        var fullPath = cache.CreateFilePath(FileData.Path);
                        AppCore.FileSys.DeleteFile(fullPath);

                        if (response.TempFile != null) {
                            newData = new FileData(FileData.Path, response.ResponseUri, response.Headers,
                                response.DateRetrieved, FileData.AlwaysUpdate);
                            AppCore.FileSys.MoveFile(response.TempFile.FilePath, fullPath);
                            cache.ResponseFileMap.TryAdd(newData.ResponseUri, newData);
						}

						// TryAdd keeps any existing entry for the request URL rather than
						// overwriting it with the redirect.
						if (response.RequestUri != response.ResponseUri) {
							  cache.RequestResponseMap.TryAdd (response.RequestUri,
								    SpecialResponse.RedirectResponse (response.RequestUri, response.ResponseUri));
						}
					}
					break;
				}

			} finally {
				// Runs on every path past the null check, including the early return for a changed
				// entry.
				response.DeleteTemporaryFile();
			}

			FileData = null;
		}

	}
}
