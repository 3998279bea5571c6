using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Host;
using Android.Provider;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Footer;
using GaldaLin.TouchApp.Viewer.Android;
using Xunit;

namespace GaldaLin.TouchApp.Viewer.Tests
{
    public class FooterTests
    {
        // Launches the app; the footer has loaded when Launch returns.
        static (FooterView footer, WebView page) Launch()
        {
            // Launch is expected to return the main screen; the cast fails otherwise.
            var main = (MainActivity)Device.Launch();
            return (main.FindViewById<FooterView>(Resource.Id.footerView), main.FindViewById<WebView>(Resource.Id.htmlView));
        }

        /// <summary>
        /// Replaces the footer URL in the app's asset info with the given one; an empty string
        /// leaves the app with no footer.
        /// </summary>
        static void SetFooter(TestApp app, string url) => TestApp.Edit(Path.Combine(app.Assets, "appinfo.xml"), app.Url + "site/footer.html", url);

        [Fact]
        public void WebLinkLoadsInTheMainView()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var (footer, page) = Launch();

            footer.TapLink(app.Url + "site/about.html");

            // A web link from the footer opens in the main view while the footer keeps its own
            // page.
            Assert.Equal(app.Url + "site/about.html", page.Url);
            Assert.Equal(app.Url + "site/footer.html", footer.Url);
        }

        [Fact]
        public void TelAndMailtoGoToOtherApps()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var (footer, _) = Launch();

            footer.TapLink("tel:+15550100");
            footer.TapLink("mailto:info@example.com?subject=Hello");

            // A tel link goes out as a view request with the number as data; a mailto link goes
            // out as a send request with the address in the email extra.
            Assert.Equal(2, Device.OtherApps.Count);
            Assert.Equal(Intent.ActionView, Device.OtherApps[0].Action);
            Assert.Equal("tel:+15550100", Device.OtherApps[0].Data.ToString());
            Assert.Equal(Intent.ActionSend, Device.OtherApps[1].Action);
            Assert.Equal(new[] { "info@example.com" }, Device.OtherApps[1].Extras.Get(Intent.ExtraEmail));
        }

        [Fact]
        public void MapLoadsTheMapsPlaceInTheMainView()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var (footer, page) = Launch();
            Device.Network = false;

            // The text after "map:" becomes the place part of the maps URL loaded in the main
            // view, even offline.
            footer.TapLink("map:Main+Street");

            Assert.Equal("https://www.google.com/maps/place/Main+Street", page.Url);
        }

        [Fact]
        public void PushlogOpensTheMessagesWhoseUnreadCountTheFooterShows()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var (footer, _) = Launch();
            // Waits for the footer to be told the unread count, which is 12 in the sample data.
            Assert.True(Device.WaitFor(() => footer.Scripts.Contains("showCounter('12')")));

            footer.TapLink("native://pushlog");

            Assert.IsType<PushLogListActivity>(Device.Top);
        }

        [Fact]
        public void BrowseOpensTheLinkOutside()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var (footer, page) = Launch();

            footer.TapLink("native://browse/" + app.Url + "site/about.html");

            var intent = Assert.Single(Device.OtherApps);
            Assert.Equal(Intent.ActionView, intent.Action);
            Assert.Equal(app.Url + "site/about.html", intent.Data.ToString());
            Assert.Equal(app.Url + "site/home.html", page.Url);
        }

        [Fact]
        public void CameraOpensThePreviewOnlyWithAnEmail()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var (footer, _) = Launch();

            // refused: the footer stays on its page and nothing opens
            footer.TapLink("native://camera");
            Assert.Equal(app.Url + "site/footer.html", footer.Url);
            Assert.IsType<MainActivity>(Device.Top);
            Assert.Empty(Device.OtherApps);

            // With an email in the query the camera link opens the preview screen.
            footer.TapLink("native://camera?email=demo@example.com");
            Assert.IsType<PhotoPreviewActivity>(Device.Top);
        }

        [Fact]
        public void LinksBeforeTheFooterHasLoadedAreLeftToTheFooter()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            // The footer comes from a loopback listener that, once asked to, holds its answer: a tap lands mid-load.
            var listener = TestApp.Listen(out var url);
            SetFooter(app, url);
            TestApp.Edit(Path.Combine(app.Assets, "appinfo.xml"), "<CacheEnabledAndroid>true", "<CacheEnabledAndroid>false");
            bool hold = false;
            var held = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            // Each connection reads one request and answers with an empty 200; once hold is set,
            // it first signals held and waits for release.
            Task.Run(() =>
            {
                while (true)
                {
                    using var client = listener.AcceptTcpClient();
                    var stream = client.GetStream();
                    stream.Read(new byte[8192]);
                    if (hold) { held.Set(); release.Wait(); }
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                }
            });
            var (footer, page) = Launch();
            // Set only after Launch, so the first footer load is answered and only the reload's
            // request is held.
            hold = true;
            // Runs on another task, since the reload does not finish while the listener holds its
            // answer.
            var reload = Task.Run(() => Device.SelectMenuItem(Resource.Id.reloadPage));
            // Waits up to 10 s for the reload's footer request to reach the listener.
            Assert.True(held.Wait(10000));

            footer.TapLink(app.Url + "site/about.html");

            // The tap is left to the footer itself: the footer navigates and the main view stays
            // on home.
            Assert.Equal(app.Url + "site/about.html", footer.Url);
            Assert.Equal(app.Url + "site/home.html", page.Url);
            // Releases the held answer so the reload and the listener loop can finish.
            release.Set();
            reload.Wait();
            listener.Stop();
        }

        [Fact]
        public void FooterIsHiddenWhenTheAppInfoHasNone()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            SetFooter(app, "");

            var (footer, _) = Launch();

            Assert.Null(footer.Url);
            // With no footer URL the view has no page and is removed from the layout.
            Assert.Equal(ViewStates.Gone, footer.Visibility);
        }

        [Fact]
        public void NativeUriParsing()
        {
            // Scheme and action names match in any letter case; browse keeps everything after
            // "browse/" as data, query included; camera query values are percent-decoded and a key
            // with no value reads as empty; an unknown action parses as Unknown.
            Assert.True(FooterNativeUri.IsNativeUri("NATIVE://pushlog"));
            Assert.False(FooterNativeUri.IsNativeUri("http://x/"));
            Assert.Equal(FooterNativeUri.FooterNativeAction.Pushlog, FooterNativeUri.Parse("native://PushLog").Action);
            var browse = FooterNativeUri.Parse("native://Browse/http://h/p?q=1");
            Assert.Equal(FooterNativeUri.FooterNativeAction.Browse, browse.Action);
            Assert.Equal("http://h/p?q=1", browse.Data);
            var camera = FooterNativeUri.Parse("native://camera?email=a%40b.c&x");
            Assert.Equal(FooterNativeUri.FooterNativeAction.Camera, camera.Action);
            Assert.Equal("a@b.c", camera.QueryValues["email"]);
            Assert.Equal("", camera.QueryValues["x"]);
            Assert.Equal(FooterNativeUri.FooterNativeAction.Unknown, FooterNativeUri.Parse("native://radio").Action);
        }

        // Opens the preview from the footer's camera link; returns the camera request.
        static Intent OpenPreview()
        {
            // Taps the camera link with an email, which should open the preview and hand an image
            // capture request to another app.
            Launch().footer.TapLink("native://camera?email=demo@example.com");
            var camera = Assert.Single(Device.OtherApps);
            Assert.Equal(MediaStore.ActionImageCapture, camera.Action);
            return camera;
        }

        [Fact]
        public void PhotoPreviewShowsThePhotoAndMailsIt()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var camera = OpenPreview();
            // The file the camera is asked to write; the test places the sample splash image there
            // as the photo.
            var photo = (global::Android.Net.Uri)camera.Extras.Get(MediaStore.ExtraOutput);
            File.Copy(Path.Combine(app.Data, "site", "splash.png"), photo.Path);

            // Answers the camera request as successful, which loads the photo into the preview.
            Device.AnswerOtherApp(camera, Result.Ok, null);
            var preview = (PhotoPreviewActivity)Device.Top;
            Assert.NotNull(preview.FindViewById<ImageView>(Resource.Id.imgPreview).ImageBitmap);
            preview.FindViewById<Button>(Resource.Id.btnSend).PerformClick();

            var mail = Device.OtherApps.Last();
            Assert.Equal(Intent.ActionSend, mail.Action);
            Assert.Equal(new[] { "demo@example.com" }, mail.Extras.Get(Intent.ExtraEmail));
            Assert.Equal(photo, mail.Extras.Get(Intent.ExtraStream));
            // After sending, the preview closes and the main screen is on top again.
            Assert.IsType<MainActivity>(Device.Top);
        }

        [Fact]
        public void CancelledPhotoClosesThePreview()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();

            // A cancelled camera answer closes the preview, leaving only the main screen.
            Device.AnswerOtherApp(OpenPreview(), Result.Canceled, null);

            Assert.IsType<MainActivity>(Assert.Single(Device.Activities));
        }
    }
}
