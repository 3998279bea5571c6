/*
 * Applies the response from a first fetch of a URL to the shared Cache maps and files, choosing
 * the action by status code. HandleResponseSync is one-shot: cacheUri is cleared after handling,
 * so later calls return at once. The response's temporary file is deleted in every handled case.
 */
using System;
using System.IO;
using System.Net;
using AppCore.Diagnostics;

namespace GaldaLin.TouchApp.Viewer
{
	public class CacheRequest : BaseCacheRequest
	{
		const string TAG = "CacheRequest";

		private Uri cacheUri;

		public CacheRequest (Uri requestUri)
			: base (requestUri)
		{
			cacheUri = requestUri;
		}

		public override void HandleResponseSync (CacheResponse response)
		{
			if (cacheUri == null)
				return;

			// A null response only marks the request as handled.
			if (response == null) {
				cacheUri = null;
				return;
			}

			SpecialResponse removed;
			Cache cache = Cache.Instance;
			try {

				switch (response.StatusCode) {

				case HttpStatusCode.NoContent: // 204
				case HttpStatusCode.BadRequest: // 400
					// Keep the old response, the database is now up to date in case we go offline
					break;

				case HttpStatusCode.NotFound: // 404
				case HttpStatusCode.Gone: // 410
					// Delete the old file, and remove the entry from the databases
					if (!response.WasRedirected) {
						if (cache.RequestResponseMap.ContainsKey(response.RequestUri))
							cache.RequestResponseMap[response.RequestUri] = new SpecialResponse(response.RequestUri, SpecialResponseType.Unreachable);

						IFileData fileData;
						if (cache.ResponseFileMap.TryRemove (response.RequestUri, out fileData)) {
							try {
                                AppCore.FileSys.DeleteFile (System.IO.Path.Combine (Cache.CachePath, fileData.Path));
							} catch (IOException) { }
						}
					}
					break;

				case HttpStatusCode.NotModified: // 304
					response.AddOrUpdateFileMap (false);
					break;

				case HttpStatusCode.OK:
					// For a redirect, the old file entry under the request URL and any special
					// response under the final URL are dropped. The redirect and new file mapping
					// are recorded, and the old file is deleted afterwards.
					if (response.WasRedirected) {
						IFileData fileData = null;
						cache.ResponseFileMap.TryRemove (response.RequestUri, out fileData);
						cache.RequestResponseMap.TryRemove (response.ResponseUri, out removed);

						response.AddOrUpdateRedirect ();
						response.AddOrUpdateFileMap (true);

						if (fileData != null) {
							try {
								AppCore.FileSys.DeleteFile (System.IO.Path.Combine (Cache.CachePath, fileData.Path));
							} catch (IOException) {}
						}
					} else {
						// Without a redirect, any special response for the URL is removed so
						// lookups fall through to the new file mapping.
						cache.RequestResponseMap.TryRemove (response.RequestUri, out removed);
						response.AddOrUpdateFileMap (true);
					}
					break;

				}

			} finally {
				response.DeleteTemporaryFile ();
			}

			cacheUri = null;
		}

		private void HandleOK_Redirect (CacheResponse response)
		{
			Cache cache = Cache.Instance;
			IFileData data = null;
			cache.ResponseFileMap.TryRemove (response.RequestUri, out data);
			SpecialResponse removed;
			cache.RequestResponseMap.TryRemove (response.ResponseUri, out removed);

			response.AddOrUpdateRedirect ();
			response.AddOrUpdateFileMap (true);

			// Delete the old response file data
			try {
                AppCore.FileSys.DeleteFile (System.IO.Path.Combine (Cache.CachePath, data.Path));
			} catch (IOException) {}
		}
	}
}
