/*
 * Checks what a launch brings up. A normal start shows the main screen with home page, footer and
 * counter. A missing appinfo.xml brings up the critical dialog, and a preview build opens the
 * sign-up screen. Screen views and events must also reach the analytics tracker. Each test starts
 * a TestApp, changes the assets where needed, and calls Device.Launch once.
 */
using System.IO;
using System.Linq;
using Android.App;
using Android.Gms.Analytics;
using Android.Host;
using Android.Views;
using Android.Webkit;
using GaldaLin.TouchApp.Viewer.Android;
using Xunit;

namespace GaldaLin.TouchApp.Viewer.Tests
{
    public class StartTests
    {
        [Fact]
        public void LauncherOpensTheMainScreenWithHomePageFooterAndCounter()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();

            Device.Launch();

            // Exactly one activity exists after the launch, and it is the main screen.
            var main = Assert.IsType<MainActivity>(Assert.Single(Device.Activities));
            var page = main.FindViewById<WebView>(Resource.Id.htmlView);
            Assert.Equal(app.Url + "site/home.html", page.Url);
            // The page text must contain the about.html link, which shows the served home page was
            // loaded.
            Assert.Contains("about.html", page.PageText);
            // the page's load ends the splash
            Assert.Equal(ViewStates.Gone, main.FindViewById<View>(Resource.Id.splashwindow).Visibility);
            Assert.Equal(ViewStates.Visible, main.FindViewById<View>(Resource.Id.content).Visibility);
            var footer = main.FindViewById<FooterView>(Resource.Id.footerView);
            Assert.Equal(app.Url + "site/footer.html", footer.Url);
            Assert.Equal(ViewStates.Visible, footer.Visibility);
            // The counter script runs later than the page load, so it is waited for.
            Assert.True(Device.WaitFor(() => footer.Scripts.Contains("showCounter('12')")));
        }

        [Fact]
        public void WithoutAppInfoTheMainScreenShowsTheCriticalDialogAndCloses()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            File.Delete(Path.Combine(app.Assets, "appinfo.xml"));

            var main = Assert.IsType<MainActivity>(Device.Launch());

            // The one showing dialog is an alert with the appinfo read error. Finishing the main
            // screen then leaves no activity.
            Assert.Equal("Could not read appinfo.xml file.", Assert.IsAssignableFrom<AlertDialog>(Device.Dialogs.Single(d => d.IsShowing)).Message);
            main.Finish();
            Assert.Empty(Device.Activities);
        }

        [Fact]
        public void PreviewBuildWithNoRegistrationOpensTheSignUp()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start(preview: true);

            Device.Launch();

            Assert.IsType<ChoosePreviewActivity>(Assert.Single(Device.Activities));
        }

        [Fact]
        public void ScreenViewsAndEventsReachTheTracker()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();

            Device.Launch();
            Device.SelectMenuItem(Resource.Id.menuSettings);

            // Hits use analytics parameter keys: &t is the hit type, &cd the screen name, and &ec,
            // &ea and &el the event category, action and label. The Settings screen view is waited
            // for first, and the Main hits are then checked in a copy of the list.
            Assert.True(Device.WaitFor(() => Tracker.Hits.Any(h => h["&t"] == "screenview" && h["&cd"] == "Settings")));
            var hits = Tracker.Hits.ToList();
            Assert.Contains(hits, h => h["&t"] == "screenview" && h["&cd"] == "Main");
            Assert.Contains(hits, h => h["&t"] == "event" && h["&ec"] == "Main" && h["&ea"] == "Page Load" && h["&el"] == app.Url + "site/home.html");
            // Every hit carries the same tracking id.
            Assert.All(hits, h => Assert.Equal("UA-000000-1", h["&tid"]));
        }
    }
}
