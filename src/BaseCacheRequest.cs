using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace GaldaLin.TouchApp.Viewer
{
	/// <summary>
	/// One GET for the cache; subclasses decide what the answer changes in the cache.
	/// </summary>
	public abstract class BaseCacheRequest
	{
		const string TAG = "BaseCacheRequest";
		const int TIMEOUT_MS = 30000;

		protected BaseCacheRequest (Uri requestUri)
		{
			RequestUri = requestUri;
		}

		public Uri RequestUri { get; private set; }

		/// <summary>
		/// This request's share of the progress bar; Cache reports progress per request, so each
		/// counts one.
		/// </summary>
		public long Size { get; protected set; } = 1;

		protected virtual HttpWebRequest MakeRequest ()
		{
			var request = (HttpWebRequest)WebRequest.Create (RequestUri);
			request.Method = "GET";
			request.AllowAutoRedirect = true;
			request.Timeout = TIMEOUT_MS;
			request.ReadWriteTimeout = TIMEOUT_MS;
			request.UserAgent = AppCore.DefaultUserAgent;
			return request;
		}

		/// <summary>
		/// Sends the request and hands the answer to HandleResponseSync; null when no answer came
		/// (network failure).
		/// </summary>
		public async Task DoRequestAsync (CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested ();
			var request = MakeRequest ();
			CacheResponse response = null;
			using (cancellationToken.Register (request.Abort)) {
				try {
					var httpResponse = (HttpWebResponse)await request.GetResponseAsync ().ConfigureAwait (false);
					response = new CacheResponse (RequestUri, httpResponse);
				} catch (WebException e) when (e.Response is HttpWebResponse) {
					// 304, 404 and other answers outside 2xx come as exceptions carrying the response.
					response = new CacheResponse (RequestUri, (HttpWebResponse)e.Response);
				} catch (WebException e) {
					cancellationToken.ThrowIfCancellationRequested ();
					TraceLog.Warn (TAG, "No response for {0}: {1}", RequestUri, e.Status);
				}
			}
			HandleResponseSync (response);
		}

		public abstract void HandleResponseSync (CacheResponse response);
	}
}
