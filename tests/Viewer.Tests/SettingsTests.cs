/*
 * Exercises the settings screen: cache size, updating the cache or the whole app, clearing and
 * disabling the cache, sharing the app, and opening messages. OpenSettings launches through
 * CacheTests.LaunchAndStore, so the home page and footer are already in
 * Cache.Instance.ResponseFileMap and on disk before any button is pressed. Each confirming
 * question is answered through Answer, which presses a button on the last showing AlertDialog and
 * returns its message so a test can check which question came up. Some tests change the cache map
 * directly, making an entry stale or adding one on a second address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Host;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android;
using Xunit;
using AlertDialog = Android.App.AlertDialog;

namespace GaldaLin.TouchApp.Viewer.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsShowsTheCacheSize()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var settings = OpenSettings(app);

            // The expected size sums every file under the cache folder. For example, 3072 bytes
            // must show as 3.00KB.
            long size = Directory.GetFiles(Cache.CachePath, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            Assert.True(size > 0);
            var text = settings.FindViewById<TextView>(Resource.Id.txtCacheSize);
            Assert.True(Device.WaitFor(() => text.Text == string.Format("{0:F2}KB", size / 1024.0)), text.Text);
        }

        [Fact]
        public void UpdateCacheRefreshesOnlyStaleEntries()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var settings = OpenSettings(app);
            var map = Cache.Instance.ResponseFileMap;
            Uri home = new Uri(app.Url + "site/home.html"), footer = new Uri(app.Url + "site/footer.html");
            var stale = map[home];
            // Replacing the home entry with max-age=0 makes it stale while keeping its path,
            // headers and retrieval time. The footer entry is left fresh.
            map[home] = new FileData(stale.Path, home, new Dictionary<string, string>(stale.Headers) { ["Cache-Control"] = "max-age=0" }, stale.DateRetrieved, false);
            var fresh = map[footer];
            // The server copy changes, so a refetched home entry can be told from the old one by
            // "Welcome back".
            TestApp.Edit(Path.Combine(app.Data, "site", "home.html"), "Welcome", "Welcome back");

            settings.FindViewById<Button>(Resource.Id.btnUpdateCache).PerformClick();
            Assert.Equal("Update Cache now?", Answer(DialogButton.Positive));
            Assert.True(Device.WaitFor(() => CacheTests.Stored(app, "site/home.html")?.Contains("Welcome back") == true));
            // The footer entry is still the very same object, which shows it was not fetched
            // again.
            Assert.Same(fresh, map[footer]);

            settings.FindViewById<Button>(Resource.Id.btnUpdateCache).PerformClick();
            // With nothing stale left, a second press only shows the up-to-date toast.
            Assert.Equal("Cache Is Up To Date.", Device.Toasts.Last());
        }

        [Fact]
        public void UpdateAppRefreshesAllEntries()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var settings = OpenSettings(app);
            TestApp.Edit(Path.Combine(app.Data, "site", "home.html"), "Welcome", "Welcome back");
            // Both pages change on the server, so the wait ends only when each has been fetched
            // again.
            TestApp.Edit(Path.Combine(app.Data, "site", "footer.html"), "</body>", "<p>New footer</p></body>");

            settings.FindViewById<Button>(Resource.Id.btnUpdateApp).PerformClick();
            Assert.Equal("Update App now?", Answer(DialogButton.Positive));
            Assert.True(Device.WaitFor(() => CacheTests.Stored(app, "site/home.html")?.Contains("Welcome back") == true
                && CacheTests.Stored(app, "site/footer.html")?.Contains("New footer") == true));

            // once the update has run, back on the main screen, the page and the footer are reloaded
            Assert.True(Device.WaitFor(() => !Device.Dialogs.Last().IsShowing));
            // Back is pressed only after the progress dialog has closed; the main screen then
            // shows the new page and footer.
            Device.Back();
            var main = Assert.IsType<MainActivity>(Device.Top);
            Assert.Contains("Welcome back", main.FindViewById<WebView>(Resource.Id.htmlView).PageText);
            Assert.Contains("New footer", main.FindViewById<WebView>(Resource.Id.footerView).PageText);
        }

        [Fact]
        public void LeavingWhileAnUpdateRunsClosesItsDialog()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var settings = OpenSettings(app);
            // TestApp.Listen yields a second address. The cache entry mapped onto it gives the
            // update a request to wait on, which keeps the progress dialog up.
            using var slow = TestApp.Listen(out var slowUrl);
            var waiting = new Uri(slowUrl + "page");
            Cache.Instance.ResponseFileMap[waiting] = new FileData("page", waiting, new Dictionary<string, string>(), DateTimeOffset.UtcNow, false);

            settings.FindViewById<Button>(Resource.Id.btnUpdateApp).PerformClick();
            Answer(DialogButton.Positive);
            var progress = Device.Dialogs.Last();
            Assert.True(progress.IsShowing);
            // Finishing the settings screen while the update runs must close its progress dialog.
            settings.Finish();

            Assert.False(progress.IsShowing);
        }

        [Fact]
        public void ClearCacheEmptiesIt()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var settings = OpenSettings(app);

            settings.FindViewById<Button>(Resource.Id.btnClearCache).PerformClick();
            Assert.Equal("Clear Cache now?", Answer(DialogButton.Positive));

            Assert.Empty(Cache.Instance.ResponseFileMap);
            // After clearing, only assets.xml stays in the cache folder, the map is empty and the
            // home page is no longer on disk.
            Assert.Equal(new[] { "assets.xml" }, Directory.GetFiles(Cache.CachePath, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
            Assert.False(CacheTests.OnDisk(app, "site/home.html"));
        }

        [Fact]
        public void TurningCachingOffAsksFirstAndTheChoiceSurvivesARestart()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var toggle = OpenSettings(app).FindViewById<CompoundButton>(Resource.Id.tglBtnCacheEnable);

            toggle.PerformClick();
            // Pressing Negative keeps caching on and the stored entries in place.
            Assert.Equal("Disable offline viewing and clear associated files?", Answer(DialogButton.Negative));
            Assert.True(toggle.Checked);
            Assert.NotEmpty(Cache.Instance.ResponseFileMap);

            toggle.PerformClick();
            Answer(DialogButton.Positive);
            Assert.False(Cache.Instance.Enabled);
            Assert.Empty(Cache.Instance.ResponseFileMap);
            Device.Back();

            // A restart: the device reads its settings back from disk. The home page loads with caching off.
            Device.Start(app.Assets, app.DeviceData, typeof(AppCore).Assembly);
            // The choice is stored under cache.user.enabled and reads back false after the
            // restart.
            Assert.False(PersistentLayer.Instance.GetBool("cache.user.enabled", true));
            var page = Device.Launch().FindViewById<WebView>(Resource.Id.htmlView);
            Assert.True(Device.SelectMenuItem(Resource.Id.menuSettings));
            toggle = Device.Top.FindViewById<CompoundButton>(Resource.Id.tglBtnCacheEnable);
            // The toggle reflects the saved setting.
            Assert.False(toggle.Checked);

            toggle.PerformClick();
            Assert.True(Cache.Instance.Enabled);
            Device.Back();
            // With caching on again, the newly loaded page is stored. Home was loaded while
            // caching was off, so it is not on disk.
            page.TapLink(app.Url + "site/about.html");
            Assert.True(Device.WaitFor(() => CacheTests.OnDisk(app, "site/about.html")));
            Assert.False(CacheTests.OnDisk(app, "site/home.html"));
        }

        [Fact]
        public void ShareAppHandsTheShareTextToAChooser()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var share = OpenSettings(app).FindViewById<Button>(Resource.Id.btnShareApp);
            Assert.Equal(ViewStates.Visible, share.Visibility);

            share.PerformClick();
            var chooser = Device.OtherApps.Last();
            Assert.Equal(Intent.ActionChooser, chooser.Action);
            var send = (Intent)chooser.GetParcelableExtra(Intent.ExtraIntent);
            Assert.Equal(Intent.ActionSend, send.Action);
            // The shared text is the app's share text followed by its home page url.
            Assert.Equal("Get the TouchApp viewer: " + app.Url + "site/home.html", send.GetStringExtra(Intent.ExtraText));
        }

        [Fact]
        public void ShareAppIsHiddenWithoutShareText()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var info = Path.Combine(app.Assets, "appinfo.xml");
            // Dropping every line that mentions ShareText from the bundled appinfo.xml leaves the
            // app with no share text.
            File.WriteAllLines(info, File.ReadAllLines(info).Where(l => !l.Contains("ShareText")));

            Assert.Equal(ViewStates.Gone, OpenSettings(app).FindViewById<Button>(Resource.Id.btnShareApp).Visibility);
        }

        [Fact]
        public void MessagesOpensTheMessageList()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();

            OpenSettings(app).FindViewById<Button>(Resource.Id.btnMessages).PerformClick();

            Assert.IsType<PushLogListActivity>(Device.Top);
        }

        // Launches the app, waits until the home page and footer are stored, and opens Settings from the menu.
        static SettingsActivity OpenSettings(TestApp app)
        {
            CacheTests.LaunchAndStore(app);
            Assert.True(Device.SelectMenuItem(Resource.Id.menuSettings));
            return Assert.IsType<SettingsActivity>(Device.Top);
        }

        // Presses a button of the showing question; returns its message.
        static string Answer(DialogButton button)
        {
            // Takes the last AlertDialog that is still showing, which is the question just raised,
            // and reads its message after the press.
            var dialog = Device.Dialogs.OfType<AlertDialog>().Last(d => d.IsShowing);
            dialog.Press(button);
            return dialog.Message;
        }
    }
}
