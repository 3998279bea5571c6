/*
 * Tests for the offline page cache, each run in a fresh load context by Isolated.Enter against its
 * own copy of the sample service started by TestApp.Start. Most tests work on the shared
 * Cache.Instance maps directly: ResponseFileMap ties a URL to a stored file and its headers, and
 * RequestResponseMap holds redirects and unreachable marks. Requests go through ExecuteUpdates,
 * and assets.xml on disk is where OnDisk looks for what was stored. Some tests drive the app
 * through Device instead, switching the network off to check what is served from the store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Android.Host;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android;
using Xunit;

namespace GaldaLin.TouchApp.Viewer.Tests
{
    public class CacheTests
    {
        [Fact]
        public void PagesLoadedOnlineAreStoredAndServedOffline()
        {
            // Outside the fresh context Enter reruns this same test there and returns true, so
            // this outer copy stops; inside, it returns false and the body runs with statics of
            // its own.
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            // a bundled asset whose name only holds assets.xml is not the bundled index
            File.WriteAllText(Path.Combine(app.Assets, "assets.xml.orig"), "");
            // LaunchAndStore only returns once the home page is listed in assets.xml, so the
            // offline tap below can be served from the store.
            var page = LaunchAndStore(app).FindViewById<WebView>(Resource.Id.htmlView);

            // From here no request can reach the service, so the page text can only come from the
            // stored copy.
            Device.Network = false;
            page.TapLink(app.Url + "site/home.html");

            Assert.Contains("Welcome to the sample home page.", page.PageText);
        }

        [Fact]
        public void OfflineCacheMissRaisesTheOfflineBanner()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var main = LaunchAndStore(app);
            var banner = main.FindViewById<TextView>(Resource.Id.htmlTextStatus);
            // The banner must not show the intercept text while online, otherwise the later
            // equality would prove nothing about the offline miss.
            Assert.NotEqual(main.GetString(Resource.String.htmlStatusInterceptWifi), banner.Text);

            Device.Network = false;
            main.FindViewById<WebView>(Resource.Id.htmlView).TapLink(app.Url + "site/about.html");

            // The banner is raised; the load error that follows puts the error page in its place.
            Assert.Equal(main.GetString(Resource.String.htmlStatusInterceptWifi), banner.Text);
        }

        [Fact]
        public void FreshnessFollowsTheHeaders()
        {
            if (Isolated.Enter()) return;
            var now = DateTimeOffset.UtcNow;
            // Builds freshness info for a fixed URL retrieved the given number of seconds before
            // now, with headers written as "Name: value".
            FastCacheInfo Info(int retrievedSecondsAgo, params string[] headers) =>
                new FastCacheInfo(Data(new Uri("http://h/a"), "a", now.AddSeconds(-retrievedSecondsAgo), headers));

            // max-age=60: retrieved 59 s ago is fresh, 61 s ago is stale.
            Assert.True(Info(59, "Cache-Control: max-age=60").IsFresh);
            Assert.False(Info(61, "Cache-Control: max-age=60").IsFresh);
            // An Age header adds to the elapsed time: retrieved just now but Age 61 is already
            // past a 60 s max-age.
            Assert.False(Info(0, "Cache-Control: max-age=60", "Age: 61").IsFresh);
            // max-age wins over Expires: an Expires one hour ahead does not keep a 61 s old copy
            // fresh under max-age=60.
            Assert.False(Info(61, "Cache-Control: max-age=60", $"Expires: {now.AddHours(1):R}").IsFresh);
            // Expires counts from the server's Date, not from the device's clock.
            string date = $"Date: {now.AddHours(-2):R}", expires = $"Expires: {now.AddHours(-1):R}";
            // Date is two hours back and Expires one hour back, so the lifetime is one hour: 60 s
            // after retrieval is fresh, 3601 s after is stale.
            Assert.True(Info(60, date, expires).IsFresh);
            Assert.False(Info(3601, date, expires).IsFresh);
            // An Expires value that is not a date counts as already expired.
            Assert.False(Info(0, date, "Expires: 0").IsFresh);

            Assert.True(Info(0, "Cache-Control: max-age=60").IsCacheable);
            Assert.False(Info(0, "Cache-Control: max-age=60, no-store").IsCacheable);
            Assert.False(Info(0, "Cache-Control: No-Cache").IsCacheable);
            Assert.False(Info(0, "Pragma: no-cache").IsCacheable);

            // Content-Type alone is no cache header and gives no freshness; an ETag alone counts
            // as one.
            Assert.False(Info(0, "Content-Type: text/html").HasCacheHeaders);
            Assert.False(Info(0, "Content-Type: text/html").IsFresh);
            Assert.True(Info(0, "ETag: \"1\"").HasCacheHeaders);
        }

        [Fact]
        public void RedirectsAreStoredAndALoopIsRefused()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var cache = Cache.Instance;
            Uri U(string name) => new Uri(app.Url + name);

            // A stored page that now redirects: its file goes, the redirect and the target's file come in.
            new CacheRequest(U("a")).HandleResponseSync(Response(U("a"), "old"));
            // Full path of the first stored file, kept so the test can check that it is deleted
            // once a redirects.
            var old = cache.GetFilePath(cache.ResponseFileMap[U("a")].Path);
            // Same URL, now answering with body "new" and a redirect to b.
            new CacheRequest(U("a")).HandleResponseSync(Response(U("a"), "new", U("b")));
            Assert.False(cache.ResponseFileMap.ContainsKey(U("a")));
            Assert.False(File.Exists(old));
            Assert.Equal(U("b"), cache.RequestResponseMap[U("a")].NewUri);
            Assert.Equal("new", Stored(app, "b"));

            // x -> y -> z stored; z -> x would close a loop.
            Response(U("y"), null, U("z")).AddOrUpdateRedirect();
            // Stored in this order: x points to y, which already points to z.
            Response(U("x"), null, U("y")).AddOrUpdateRedirect();
            Assert.Throws<InvalidOperationException>(() => Response(U("z"), null, U("x")).AddOrUpdateRedirect());
            // The refused redirect leaves no entry behind.
            Assert.False(cache.RequestResponseMap.ContainsKey(U("z")));
        }

        [Fact]
        public void NotModifiedKeepsTheFileAndMergesTheHeaders()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var home = new Uri(app.Url + "site/home.html");
            var map = Cache.Instance.ResponseFileMap;
            // Stores the home page through a normal request.
            Run(new CacheRequest(home));
            // Swaps in a copy of the entry that carries a header only the store has; if it
            // survives the update, headers were merged rather than replaced.
            var before = map[home] = new FileData(map[home].Path, home, new Dictionary<string, string>(map[home].Headers) { ["X-Stored"] = "1" }, map[home].DateRetrieved, false);

            // The update request is expected to keep the file and only refresh its date and
            // headers.
            Run(new CacheUpdateRequest(before));

            var after = map[home];
            Assert.True(after.DateRetrieved > before.DateRetrieved);
            Assert.Equal(before.Path, after.Path);
            Assert.Equal("1", after.Headers["X-Stored"]);
            Assert.Contains("Welcome", Stored(app, "site/home.html"));
        }

        [Fact]
        public void NotFoundDropsTheEntryOfANewRequestOnly()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var home = new Uri(app.Url + "site/home.html");
            var map = Cache.Instance.ResponseFileMap;
            Run(new CacheRequest(home));
            var stored = map[home];
            var file = Cache.Instance.GetFilePath(stored.Path);
            // Removes the page from the service's data, so from now on the service no longer finds
            // it.
            File.Delete(Path.Combine(app.Data, "site", "home.html"));

            // An update of an existing entry that meets the missing page leaves both the same
            // entry object and its file.
            Run(new CacheUpdateRequest(stored));
            Assert.Same(stored, map[home]);
            Assert.True(File.Exists(file));

            // A new request for the same URL drops the entry and deletes its file.
            Run(new CacheRequest(home));
            Assert.False(map.ContainsKey(home));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void ACancelledBatchStillSavesWhatItFinished()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            // This listener never accepts or answers, so the second request stays pending until it
            // is cancelled.
            using var slow = TestApp.Listen(out var slowUrl);
            var home = new Uri(app.Url + "site/home.html");
            var cancel = new CancellationTokenSource();
            var run = Cache.Instance.ExecuteUpdates(new[] { new CacheRequest(home), new CacheRequest(new Uri(slowUrl + "page")) }, cancel.Token);
            // Waits until the first request of the batch has been stored before cancelling.
            Assert.True(Device.WaitFor(() => Cache.Instance.ResponseFileMap.ContainsKey(home)));

            cancel.Cancel();

            // The cancelled batch task faults, and Wait wraps that in an AggregateException.
            Assert.Throws<AggregateException>(() => run.Wait());
            // The finished page is still listed in assets.xml, so the save ran despite the cancel.
            Assert.True(OnDisk(app, "site/home.html"));
        }

        [Fact]
        public void AssetsFileIsReadBackAsWritten()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var cache = Cache.Instance;
            Uri a = new Uri("http://h/a"), b = new Uri("http://h/b?q=1"), gone = new Uri("http://h/gone");
            // Entry for a URL with a query string and headers whose values hold quotes and a
            // semicolon.
            var file = new FileData("new/1", b, new Dictionary<string, string> { ["ETag"] = "\"x\"", ["Content-Type"] = "text/html; charset=utf-8" },
                DateTimeOffset.UtcNow, true);
            cache.RequestResponseMap[a] = SpecialResponse.RedirectResponse(a, b);
            cache.RequestResponseMap[gone] = new SpecialResponse(gone, SpecialResponseType.Unreachable);
            cache.ResponseFileMap[b] = file;

            // Writes all three maps' entries to assets.xml, clears memory, and reads them back
            // from the file alone.
            cache.UpdateAssetsFile();
            cache.RequestResponseMap.Clear();
            cache.ResponseFileMap.Clear();
            cache.ReloadAssetsFile();

            Assert.Equal(file, cache.ResponseFileMap[b]);
            Assert.Equal(b, cache.RequestResponseMap[a].NewUri);
            Assert.Equal(SpecialResponseType.Unreachable, cache.RequestResponseMap[gone].Type);
            // An unreachable mark has no redirect target after the round trip.
            Assert.Null(cache.RequestResponseMap[gone].NewUri);
        }

        [Fact]
        public void DisabledCacheDoesNothing()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            // Turns the user's cache setting off before the cache is first used in this context.
            PersistentLayer.Instance.Edit().PutBool("cache.user.enabled", false).Commit();
            // A stored file and a day-old entry exist, so every assert below shows the disabled
            // cache ignoring data it has.
            File.WriteAllText(Path.Combine(Cache.CachePath, "page"), "stored before");
            var cache = Cache.Instance;
            var home = new Uri(app.Url + "site/home.html");
            cache.ResponseFileMap[home] = Data(home, "page", DateTimeOffset.UtcNow.AddDays(-1));

            Assert.Empty(cache.GetNeededCacheUpdates());
            Assert.Empty(cache.GetAllCacheUpdates());
            cache.ExecuteUpdates(new[] { new CacheRequest(new Uri(app.Url + "site/about.html")) }).Wait();
            // The about page request added nothing; the planted entry is still the only one.
            Assert.Single(cache.ResponseFileMap);
            Assert.Null(cache.GetData("page"));
            Assert.Equal(0, cache.GetCacheSizeAsync().Result);
            // No assets.xml is written while disabled.
            Assert.False(File.Exists(cache.GetFilePath("assets.xml")));
        }

        // Launches the app and waits until the home page and the footer are in assets.xml.
        internal static MainActivity LaunchAndStore(TestApp app)
        {
            Device.Launch();
            // Polls assets.xml until both the home page and the footer are listed in it.
            Assert.True(Device.WaitFor(() => OnDisk(app, "site/home.html") && OnDisk(app, "site/footer.html")));
            return Assert.IsType<MainActivity>(Device.Top);
        }

        internal static bool OnDisk(TestApp app, string path)
        {
            // Looks for the full URL in quotes in assets.xml; a missing or unreadable file counts
            // as not stored, so WaitFor polls again.
            try { return File.ReadAllText(Cache.Instance.GetFilePath("assets.xml")).Contains("\"" + app.Url + path + "\""); }
            catch (IOException) { return false; }
        }

        // The stored text of a url, null when none.
        internal static string Stored(TestApp app, string path)
        {
            var cache = Cache.Instance;
            try
            {
                // Finds the stored file's path through the map, then opens it; the stream is
                // disposed when the method returns.
                using var s = cache.ResponseFileMap.TryGetValue(new Uri(app.Url + path), out var data) ? cache.GetData(data.Path) : null;
                return s == null ? null : new StreamReader(s).ReadToEnd();
            }
            catch (IOException) { return null; }
        }

        /// <summary>
        /// Runs one request as a batch and blocks until it has finished.
        /// </summary>
        static void Run(BaseCacheRequest request) => Cache.Instance.ExecuteUpdates(new[] { request }).Wait();

        /// <summary>
        /// A 200 response with no headers; a null body gives no stream, as for a bare redirect, and
        /// to is the redirect target.
        /// </summary>
        static CacheResponse Response(Uri uri, string body, Uri to = null) =>
            new CacheResponse(uri, HttpStatusCode.OK, new Dictionary<string, string>(), body == null ? null : new MemoryStream(Encoding.UTF8.GetBytes(body)), to);

        /// <summary>
        /// Each header is split at its first ": ", so "Cache-Control: max-age=60" gives name
        /// Cache-Control and value max-age=60.
        /// </summary>
        static FileData Data(Uri uri, string path, DateTimeOffset retrieved, params string[] headers) =>
            new FileData(path, uri, headers.Select(h => h.Split(": ", 2)).ToDictionary(h => h[0], h => h[1]), retrieved, false);
    }
}
