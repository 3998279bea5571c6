/*
 * Keeps a thread-shared record of cached HTTP responses in two maps. One maps a request URL to a
 * special response, such as a redirect or an unreachable marker. The other maps a response URL to
 * file data stored under an app-private directory. UpdateAssetsFile writes both maps together to
 * assets.xml, and the Instance getter or ReloadAssetsFile reads them back. Update requests are
 * picked from the file map by freshness, run in parallel by ExecuteUpdates, and the assets file is
 * rewritten after each batch; a disabled cache returns empty, zero or null results and skips
 * writes.
 */
using AppCore.Diagnostics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GaldaLin.TouchApp.Viewer.Utils;

namespace GaldaLin.TouchApp.Viewer
{
	public class Cache : IRequestResponseFileMapping
	{
		/// <summary>
		/// Copies both maps out of another mapping; when enabled is false they are dropped and the
		/// cache starts empty.
		/// </summary>
		protected Cache (IRequestResponseFileMapping mapping, bool enabled = true)
			: this (mapping.RequestResponseMap, mapping.ResponseFileMap, enabled)
		{ }

		protected Cache(
			IDictionary<Uri, SpecialResponse> reqRespMap = null,
			IDictionary<Uri, IFileData> respFileMap = null,
			bool enabled = true)
		{
            _enabled = enabled;
            // A disabled cache ignores any supplied maps, so it never starts with entries.
            if (!enabled) {
                reqRespMap = null;
                respFileMap = null;
            }

			// Both maps use UriComponentComparer.HttpRequestUrl, so keys match by that comparer
			// rather than by Uri equality; a supplied map is copied into a new dictionary, not
			// shared.
			if (reqRespMap == null)
				_requestResponseMap = new ConcurrentDictionary<Uri, SpecialResponse>(UriComponentComparer.HttpRequestUrl);
			else
                _requestResponseMap = new ConcurrentDictionary<Uri, SpecialResponse>(reqRespMap, UriComponentComparer.HttpRequestUrl);

            if (respFileMap == null)
                _responseFileMap = new ConcurrentDictionary<Uri, IFileData>(UriComponentComparer.HttpRequestUrl);
            else
                _responseFileMap = new ConcurrentDictionary<Uri, IFileData>(respFileMap, UriComponentComparer.HttpRequestUrl);
		}

        private bool _enabled = true;

        /// <summary>
        /// _lock guards swapping and snapshotting the two map fields, and _fileLock serialises
        /// writes of assets.xml. DisableCaching takes _fileLock before _lock, the same order
        /// UpdateAssetsFile uses.
        /// </summary>
        private readonly object _lock = new object();
		private readonly object _fileLock = new object();

        public ConcurrentDictionary<Uri, SpecialResponse> RequestResponseMap
		{
            // The lock only yields a consistent reference while LoadAssets may swap the maps;
            // callers use the returned dictionary outside the lock.
            get { lock (_lock) { return _requestResponseMap; } }
		}
		public ConcurrentDictionary<Uri, IFileData> ResponseFileMap 
		{
            get { lock (_lock) { return _responseFileMap; } }
		}

        public bool Enabled {
            get {
                return _enabled;
            }
        }

        public IEnumerable<CacheUpdateRequest> GetNeededCacheUpdates (bool includeNonCacheable = true)
		{
            if (!Enabled) {
                return Enumerable.Empty<CacheUpdateRequest> ();
            }

			var now = DateTimeOffset.UtcNow;
			// The query is lazy and reads the current map values when enumerated. An entry is
			// picked if AlwaysUpdate is set, or if it is cacheable and stale at now. A
			// non-cacheable entry is picked only when includeNonCacheable is true, and a cacheable
			// fresh entry is skipped. Example: a cacheable expired entry is picked, and a
			// non-cacheable one with includeNonCacheable false is not.
			return ResponseFileMap
				.Values.Select (fd => new { fd, ci = new FastCacheInfo(fd) } )
				.Where (a => a.fd.AlwaysUpdate || 
							((!a.ci.IsCacheable || a.ci.IsFreshAtDateTime (now))
							 ? (includeNonCacheable && !a.ci.IsCacheable) : true))
				.Select (a => new CacheUpdateRequest (a.fd));
		}

		public IEnumerable<CacheUpdateRequest> GetAllCacheUpdates ()
		{
            if (!Enabled) {
                return Enumerable.Empty<CacheUpdateRequest> ();
            }

			// Returns every file entry regardless of freshness.
			return ResponseFileMap.Values.Select (fd => new CacheUpdateRequest (fd));
		}

		public Task ExecuteUpdates (IEnumerable<BaseCacheRequest> requests, IProgress<ProgressStatus> progress = null)
		{
			return ExecuteUpdates (requests, CancellationToken.None, progress);
		}
		public Task ExecuteUpdates (IEnumerable<BaseCacheRequest> requests,
			CancellationToken cancellationToken, IProgress<ProgressStatus> progress = null)
		{
            if (!Enabled) {
                return Task.FromResult (true);
            }
            // If the token is already cancelled, Task.Run returns a cancelled task without running
            // PerformUpdates.
            return Task.Run (() => PerformUpdates (requests, cancellationToken, progress), 
				cancellationToken);
		}

		private void PerformUpdates (
			IEnumerable<BaseCacheRequest> requests, 
			CancellationToken cancellationToken, 
			IProgress<ProgressStatus> progress)
		{
            if (!Enabled) {
                return;
            }

            cancellationToken.ThrowIfCancellationRequested ();


			if (requests == null)
				throw new ArgumentNullException ("requests");

			if (!requests.Any ())
				return;

			// A List is used as is; any other sequence is copied once so Count and the loop see
			// the same items.
			List<BaseCacheRequest> requestList = requests as List<BaseCacheRequest> ?? requests.ToList ();

			cancellationToken.ThrowIfCancellationRequested ();

			int total = requestList.Count;
			int cur = 0;

			List<AggregateException> taskExceptions = new List<AggregateException> ();

			ParallelOptions po = new ParallelOptions ();
			// Up to 100 requests run at once, and each worker blocks on its request's Wait.
			po.MaxDegreeOfParallelism = 100;
			po.CancellationToken = cancellationToken;

			// A cancelled loop still writes the index below before the cancellation is reported.
			try {
			Parallel.ForEach (requestList, po, request => {

				try {
					// Wait wraps a failed request in an AggregateException. It is flattened and
					// collected under a lock, so one failure does not stop the other requests.
					request.DoRequestAsync (cancellationToken).Wait ();
				} catch (AggregateException e) {
					lock (taskExceptions) { taskExceptions.Add (e.Flatten ()); }
				}

				// Reports the count of finished requests, incremented atomically; with 4 requests
				// it reports 1/4 through 4/4, though reports from different threads may arrive out
				// of order.
				if (progress != null && !cancellationToken.IsCancellationRequested)
					progress.Report (new ProgressStatus (Interlocked.Increment (ref cur), total));
			});
			} catch (OperationCanceledException) { }

			// The assets file is rewritten even after failures or cancellation, so partial map
			// changes are persisted. Collected errors are thrown before a cancellation is.
			UpdateAssetsFile ();

			if (taskExceptions.Count > 0)
				throw new AggregateException ("Errors occurred updating the cache", taskExceptions);

			cancellationToken.ThrowIfCancellationRequested ();
		}

		public Task<long> GetCacheSizeAsync ()
		{
            if (!Enabled) {
                return Task.FromResult (0L);
            }
            // Measures the whole CachePath directory.
            return AppCore.FileSys.SizeOfDirectoryAsync (CachePath);
		}

		/// <summary>
		/// These explicit interface members expose the concurrent maps as plain IDictionary.
		/// </summary>
		IDictionary<Uri, SpecialResponse> IRequestResponseFileMapping.RequestResponseMap { 
			get { return RequestResponseMap; } 
		}
		IDictionary<Uri, IFileData> IRequestResponseFileMapping.ResponseFileMap {
			get { return ResponseFileMap; } 
		}


		public void UpdateAssetsFile()
		{
            if (!Enabled) {
                return;
            }
			lock (_fileLock) {
				Dictionary<Uri, IFileData> respFileMap;
				Dictionary<Uri, SpecialResponse> reqRespMap;

                // Snapshot copies are taken under _lock so the file reflects one moment. The slow
                // write runs outside _lock but inside _fileLock, so two writers never interleave.
                lock (_lock) {
                    respFileMap = new Dictionary<Uri, IFileData>(ResponseFileMap);
                    reqRespMap = new Dictionary<Uri, SpecialResponse>(RequestResponseMap);
                }

				var assets = new AssetsFile (reqRespMap, respFileMap);

                using (var s = AppCore.FileSys.OpenWrite (System.IO.Path.Combine (CachePath, "assets.xml"))) {
					assets.WriteToStream (s);
				}
			}
		}

		public void ReloadAssetsFile()
		{
            if (!Enabled) {
                return;
            }

			// Throws when the file is absent; unlike Instance, there is no fallback to bundled
			// assets.
			var path = this.GetFilePath ("assets.xml");
            if (!AppCore.FileSys.FileExists (path))
				throw new InvalidOperationException (
					string.Format ("Could not find {0} file in cache to reload assets", "assets.xml"));

			AssetsFile assets;
            using (var s = AppCore.FileSys.OpenRead (path)) {
				assets = AssetsFile.FromStream (s);
			}

			this.LoadAssets (assets);
		}
		public void LoadAssets (AssetsFile aFile)
		{
            if (!Enabled) {
                return;
            }

            // Both maps are replaced together under _lock, so the getters never pair a new map
            // with an old one.
            lock (_lock) {
				// this will create a copy of the dictionary from the assets file
				_requestResponseMap = new ConcurrentDictionary<Uri, SpecialResponse>(aFile.RequestResponseMap, UriComponentComparer.HttpRequestUrl);
				_responseFileMap = new ConcurrentDictionary<Uri, IFileData>(aFile.ResponseFileMap, UriComponentComparer.HttpRequestUrl);
			}
		}

		/// <summary>
		/// Runs even when caching is disabled. It deletes and recreates the cache directory, then
		/// empties both maps; TempPath is left alone.
		/// </summary>
		public void Clear()
		{
            lock (_lock) {
                TraceLog.Info (TAG, "Clearing main cache files");

                if (AppCore.FileSys.DirectoryExists (CachePath))
                    AppCore.FileSys.DeleteDirectory (CachePath);

                AppCore.FileSys.CreateDirectory(CachePath);

                RequestResponseMap.Clear ();
                ResponseFileMap.Clear ();
            }
		}

        /// <summary>
        /// The order matters. UpdateAssetsFile returns early once _enabled is false, so the emptied
        /// maps are written to assets.xml before the flag is cleared. The nested locks re-enter
        /// because Monitor locks are reentrant per thread.
        /// </summary>
        public void DisableCaching () {
            lock (_fileLock) {
                lock (_lock) {
                    if (!Enabled) 
                        return;
                    
                    Clear ();
                    ClearTemp ();
                    UpdateAssetsFile ();
                    _enabled = false;
                }
            }
        }

        /// <summary>
        /// Only sets the flag and always returns true; maps and files emptied by DisableCaching are
        /// not reloaded.
        /// </summary>
        public bool EnableCaching () {
            lock (_lock) {
                if (_enabled)
                    return _enabled;

                _enabled = true;
                return _enabled;
            }
        }

		/// <summary>
		/// Deletes the app's temp directory without recreating it.
		/// </summary>
		public void ClearTemp()
		{
			if (AppCore.FileSys.DirectoryExists (TempPath))
				AppCore.FileSys.DeleteDirectory (TempPath);
		}

		/// <summary>
		/// Creates the parent folder of relPath under CachePath before returning the full path.
		/// Example: "img/a.png" creates CachePath/img and returns CachePath/img/a.png; "a.png" has
		/// an empty directory name, so only CachePath is ensured.
		/// </summary>
		public string CreateFilePath(string relPath)
		{
			if (relPath == null)
				throw new ArgumentNullException ("relPath");

			var parentPath = System.IO.Path.Combine(CachePath, System.IO.Path.GetDirectoryName(relPath));
			AppCore.FileSys.CreateDirectory (parentPath);

			return GetFilePath (relPath);
		}
		public string GetFilePath(string relPath)
		{
			if (relPath == null)
				throw new ArgumentNullException ("relPath");

			return System.IO.Path.Combine (CachePath, relPath);
		}





		static Cache _Instance = null;

        /// <summary>
        /// Created on first access without a lock; two threads at once may each build an instance,
        /// but only the first one stored is used.
        /// </summary>
        public static Cache Instance
		{
			get {
				if (_Instance == null)
				{
                    // The user setting defaults to true; outside the preview app, the app's
                    // Android cache flag must also be true.
                    var enabled = PersistentLayer.Instance.GetBool ("cache.user.enabled", true);

                    if (!AppCore.IsPreviewApp)
                        enabled &= AppCore.CurrentAppInfo.CacheEnabledAndroid;

                    if (!enabled) {

                        TraceLog.Info(TAG, "Offline Caching is disabled");

                        // CompareExchange returns null when this call stored the new instance, so
                        // the fallback to _Instance returns whichever instance was stored.
                        return Interlocked.CompareExchange(ref _Instance, new Cache(null, null, false), null) ?? _Instance;
                    }

					AssetsFile assetsFile = null;

                    // Loads assets.xml from the cache directory if present, otherwise the bundled
                    // assets. A read error is logged and rethrown, so the getter throws and
                    // _Instance stays null.
                    var filePath = System.IO.Path.Combine(CachePath, "assets.xml");

					try {
                        if (AppCore.FileSys.FileExists (filePath)) {
                            using (var s = AppCore.FileSys.OpenRead (filePath)) {
								assetsFile = AssetsFile.FromStream (s);
							}
						} else {
							assetsFile = BundleAssets();
						}
					} catch (Exception e) {
						TraceLog.Error (TAG, "Error reading assets.xml to create cache");
						TraceLog.Unexpected(TAG, e);
						throw;
					}

					if (assetsFile == null) {
						 Interlocked.CompareExchange (ref _Instance, new Cache (null, null, true), null);
					} else {
						Interlocked.CompareExchange (ref _Instance, new Cache (assetsFile, true), null);
					}
				}
				return _Instance;
			}
		}

		/// <summary>
		/// Reads assets.xml from the root of the app package assets when present, otherwise returns
		/// an empty AssetsFile.
		/// </summary>
		public static AssetsFile BundleAssets()
		{
            AssetsFile bundled = null;
            var context = global::Android.App.Application.Context;
            // Only a bundled asset named exactly assets.xml is opened.
            var legacyFileExists = context.Assets.List(string.Empty).Any(f => f == "assets.xml");

            if (legacyFileExists) {
                using (var s = context.Assets.Open("assets.xml")) {
                    bundled = AssetsFile.FromStream(s);
                }
            } else {
                bundled = new AssetsFile();
            }

			return bundled;
		}

		private static string _cachePath;
		public static string CachePath
		{
			get {
				if (_cachePath == null)
				{
                    // Resolved once and cached. CachePath is a private app directory, distinct
                    // from TempPath, which is Android's cache directory.
                    _cachePath = global::Android.App.Application.Context.GetDir(CACHE_DIR_NAME, global::Android.Content.FileCreationMode.Private).AbsolutePath;
                }
				return _cachePath;
			}
		}

		private static string _tempPath;
		public static string TempPath
		{
			get {
				if (_tempPath == null)
				{
					_tempPath = global::Android.App.Application.Context.CacheDir.AbsolutePath;
				}
				return _tempPath;
			}
		}

		public Stream GetData(string path)
		{
            if (!Enabled) {
                return null;
            }

			// Path.Combine returns a rooted second argument unchanged, so a leading slash is
			// stripped to keep the path under CachePath. Example: "/img/a.png" becomes
			// CachePath/img/a.png. The caller owns the returned stream; null means disabled or not
			// found.
			if (path.StartsWith ("/"))
				path = path.Substring (1);

			var filePath = System.IO.Path.Combine (CachePath, path);
			if (AppCore.FileSys.FileExists (filePath))
            {
                return AppCore.FileSys.OpenRead(filePath);
			}
			return null;
		}

		public const string   NEW_CACHE_FILE_FOLDER     = "new";

		private const string          CACHE_DIR_NAME      = "cache";
		private const string          TAG                 = "Cache";

		private ConcurrentDictionary<Uri, SpecialResponse> _requestResponseMap;
		private ConcurrentDictionary<Uri, IFileData> _responseFileMap;
	}
}
