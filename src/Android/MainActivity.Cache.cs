using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace GaldaLin.TouchApp.Viewer.Android
{
    public partial class MainActivity
    {
        /// <summary>
        /// Hands the requests a page made (cache misses and stale entries) to the cache, which
        /// fetches and stores them. Failed requests are logged; the others are still stored.
        /// </summary>
        private async Task UpdateCache(ConcurrentBag<BaseCacheRequest> requests)
        {
            try
            {
                await Cache.Instance.ExecuteUpdates(requests);
            }
            catch (Exception ex)
            {
                TraceLog.Warn(TAG, "Cache update failed: {0}", ex.GetBaseException().Message);
            }
        }
    }
}
