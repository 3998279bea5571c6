// Page requests: file chooser, download, geolocation prompt, new window, full-screen video.
using System.Linq;
using Android.App;
using Android.Content;
using Android.Host;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android;
using Xunit;

namespace GaldaLin.TouchApp.Viewer.Tests
{
    public class PageRequestTests
    {
        /// <summary>
        /// Looks up the page view of whichever activity is on top, each time it is used.
        /// </summary>
        static WebView Page => Device.Top.FindViewById<WebView>(Resource.Id.htmlView);

        [Fact]
        public void FileChooserAnswersThePage()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            Device.Launch();

            // The page asks for an image file. The app passes this to another app as a chooser
            // intent that wraps an intent with the same MIME type.
            var chosen = Page.RequestFileChooser("image/*");
            var chooser = Device.OtherApps.Last();
            Assert.Equal(Intent.ActionChooser, chooser.Action);
            Assert.Equal("image/*", ((Intent)chooser.GetParcelableExtra(Intent.ExtraIntent)).Type);
            var file = global::Android.Net.Uri.Parse("content://media/external/images/1");
            // An Ok answer carrying a content uri reaches the page as a one-item array holding
            // that uri.
            Device.AnswerOtherApp(chooser, Result.Ok, new Intent().SetData(file));
            Assert.Equal(new[] { file }, (JavaArray<Java.Lang.Object>)chosen.Value);

            var cancelled = Page.RequestFileChooser();
            // A cancel still answers the page, but with a null value.
            Device.AnswerOtherApp(Device.OtherApps.Last(), Result.Canceled, null);
            Assert.True(cancelled.Answered);
            Assert.Null(cancelled.Value);
        }

        [Fact]
        public void DownloadGoesToTheDownloadManager()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            Device.Launch();

            // Starting a download of the splash image must make exactly one DownloadManager
            // request with the same url and MIME type, and show a toast.
            Page.StartDownload(app.Url + "site/splash.png", "image/png", 100);

            var request = ((DownloadManager)Device.Top.GetSystemService(Context.DownloadService)).Requests.Single();
            Assert.Equal(app.Url + "site/splash.png", request.Uri.ToString());
            Assert.Equal("image/png", request.MimeType);
            Assert.Contains("Download started", Device.Toasts);
        }

        [Fact]
        public void GeolocationPromptAllowsAndDenies()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            Device.Launch();

            // The loop runs once with Allow, expecting true, and once with Deny, expecting false.
            // Each time the prompt names the page's origin and is removed once answered.
            foreach (var (button, allow) in new[] { (Resource.Id.btnAllow, true), (Resource.Id.btnDeny, false) })
            {
                var answer = Page.RequestGeolocation(app.Url);
                Assert.Contains(app.Url, Device.Top.FindViewById<TextView>(Resource.Id.geoMessage).Text);
                Device.Top.FindViewById<Button>(button).PerformClick();
                Assert.True(answer.Answered);
                Assert.Equal(allow, answer.Allow);
                Assert.Null(Device.Top.FindViewById(Resource.Id.geoMessage));
            }

            // A load before the answer takes the prompt away, and the next request shows one again.
            Page.RequestGeolocation(app.Url);
            Page.TapLink(app.Url + "site/about.html");
            Assert.Null(Device.Top.FindViewById(Resource.Id.geoMessage));
            Page.RequestGeolocation(app.Url);
            Assert.NotNull(Device.Top.FindViewById(Resource.Id.geoMessage));
        }

        [Fact]
        public void NewWindowGetsAWebView()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            Device.Launch();

            // The new window has no client of the app, so it hands its link on to another app.
            Assert.True(Page.RequestNewWindow(app.Url + "site/about.html"));
            // RequestNewWindow returns true, and the link ends up as the data of an intent for
            // another app, not in the page view.
            Assert.Equal(app.Url + "site/about.html", Device.OtherApps.Last().Data.ToString());
        }

        [Fact]
        public void FullScreenVideoHidesTheContentUntilBack()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            Device.Launch();
            // The content view is looked up before full screen so its visibility can be checked in
            // both states.
            var content = Device.Top.FindViewById(Resource.Id.content);

            // Full screen hides the main content. Back then ends the full screen and answers the
            // video request, instead of leaving the main screen.
            var video = Page.EnterFullScreen();
            Assert.Equal(ViewStates.Gone, content.Visibility);
            Device.Back();
            Assert.True(video.Answered);
            Assert.Equal(ViewStates.Visible, content.Visibility);
            Assert.IsType<MainActivity>(Device.Top);
        }
    }
}
