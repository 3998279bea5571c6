// Browse: links, back, reload (menu and pull-down), progress, the error page, SSL errors, the offline banner.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Host;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android;
using Xunit;

namespace GaldaLin.TouchApp.Viewer.Tests
{
    /// <summary>
    /// Each test runs only when Isolated.Enter returns false, drives the app through Device against
    /// a running TestApp server, and reads the on-screen state back through the properties below.
    /// </summary>
    public class BrowseTests
    {
        /// <summary>
        /// Each lookup goes through Device.Top at call time, so after a screen change these read
        /// the views of whatever activity is now on top.
        /// </summary>
        static WebView Page => Device.Top.FindViewById<WebView>(Resource.Id.htmlView);
        static View Bar => Device.Top.FindViewById<View>(Resource.Id.loadBar);
        static TextView Status => Device.Top.FindViewById<TextView>(Resource.Id.htmlTextStatus);
        /// <summary>
        /// Assert.Null on a button works because only the error container's content goes away; were
        /// the container itself gone, the FindViewById chain would throw instead.
        /// </summary>
        static View ErrorButton(int id) => Device.Top.FindViewById<View>(Resource.Id.fragmentErrorContainer).FindViewById<Button>(id);

        [Fact]
        public void LinksLoadWithProgressAndBackReturns()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            Device.Launch();

            Page.TapLink(app.Url + "site/about.html");
            Assert.Contains("The sample app shows pages", Page.PageText);

            // A page of the test's own, answered once the progress bar was seen while it loads.
            var listener = TestApp.Listen(out var url);
            // TapLink runs on its own task so this thread is free to accept the connection; the
            // load cannot finish before the reply below is written.
            var load = Task.Run(() => Page.TapLink(url + "slow.html"));
            // AcceptTcpClient returns once the WebView has connected, so the progress bar is
            // checked while the request is still unanswered.
            using (var client = listener.AcceptTcpClient())
            {
                Assert.Equal(ViewStates.Visible, Bar.Visibility);
                // Content-Length 4 matches the body "slow", and disposing the client at the end of
                // the block closes the connection.
                client.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 4\r\nConnection: close\r\n\r\nslow"));
            }
            // Waiting for the tapped load keeps the text and bar checks from running before the
            // page has finished.
            load.Wait();
            listener.Stop();
            Assert.Equal("slow", Page.PageText);
            Assert.Equal(ViewStates.Gone, Bar.Visibility);

            Device.Back();
            Assert.Equal(app.Url + "site/about.html", Page.Url);

            // A link the WebView does not load goes to another app.
            Page.TapLink("tel:123");
            Assert.Equal("tel:123", Device.OtherApps.Last().Data.ToString());
            // The tel: link must leave the WebView on the page it was on.
            Assert.Equal(app.Url + "site/about.html", Page.Url);
        }

        [Fact]
        public void MenuPullDownAndTheSettingsBarIconReloadThePage()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            Device.Launch();
            var home = Path.Combine(app.Data, "site", "home.html");

            // Each edit replaces the marker the step before wrote, so every assertion passes only
            // if that step's reload fetched the file again.
            TestApp.Edit(home, "Welcome", "Menu reload");
            Device.SelectMenuItem(Resource.Id.reloadPage);
            Assert.Contains("Menu reload", Page.PageText);

            TestApp.Edit(home, "Menu reload", "Pulled");
            // A 200-pixel pull must not reload and a 600-pixel one must, so the reload distance
            // lies between the two.
            Pull(200);
            Assert.DoesNotContain("Pulled", Page.PageText);
            Pull(600);
            Assert.Contains("Pulled", Page.PageText);

            TestApp.Edit(home, "Pulled", "Icon reload");
            Device.Top.FindViewById<View>(Resource.Id.refreshIcon).PerformClick();
            Assert.Contains("Icon reload", Page.PageText);
        }

        // A finger from near the top of the page down by the given pixels, then lifted.
        static void Pull(float by)
        {
            // Each event comes 100 ms after the one before; Pull(600), for example, sends Down at
            // y 10 (time 100), Move at 10, Move at 610 and Up at 610 (time 400), all at x 100.
            long t = 0;
            foreach (var (action, y) in new[] { (MotionEventActions.Down, 10f), (MotionEventActions.Move, 10f), (MotionEventActions.Move, 10 + by), (MotionEventActions.Up, 10 + by) })
                Page.DispatchTouchEvent(MotionEvent.Obtain(0, t += 100, action, 100, y, 0));
        }

        [Fact]
        public void ErrorPageRetriesGoesBackAndHome()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            Device.Launch();
            Page.TapLink(app.Url + "site/about.html");

            // Stopping the listener at once leaves a URL on a port no one answers, so every load
            // of dead fails to connect.
            TestApp.Listen(out var dead).Stop();
            Page.TapLink(dead);
            // The WebView is hidden as Invisible, not Gone, while the error page shows.
            Assert.Equal(ViewStates.Invisible, Page.Visibility);
            Assert.Contains("could not be loaded", ErrorText);
            ErrorButton(Resource.Id.btnBack).PerformClick();
            Assert.Equal(app.Url + "site/about.html", Page.Url);
            Assert.Equal(ViewStates.Visible, Page.Visibility);
            Assert.Null(ErrorButton(Resource.Id.btnBack));

            Page.TapLink(dead);
            ErrorButton(Resource.Id.btnHome).PerformClick();
            Assert.Equal(app.Url + "site/home.html", Page.Url);
            Assert.Null(ErrorButton(Resource.Id.btnHome));

            // the back key does as the Back button
            Page.TapLink(dead);
            Device.Back();
            Assert.Equal(app.Url + "site/home.html", Page.Url);
            Assert.Equal(ViewStates.Visible, Page.Visibility);
            Assert.Null(ErrorButton(Resource.Id.btnBack));

            // a retried load that ends once the main screen has stopped takes the error page away too
            Page.TapLink(dead);
            // The main activity is taken before the settings screen covers it, so LoadUrl is
            // called on it while it is stopped.
            var main = (MainActivity)Device.Top;
            Device.SelectMenuItem(Resource.Id.menuSettings);
            main.LoadUrl(app.Url + "site/about.html");
            Device.Back();
            Assert.Equal(ViewStates.Visible, Page.Visibility);
            Assert.Null(ErrorButton(Resource.Id.btnRetry));
        }

        static string ErrorText => Device.Top.FindViewById<View>(Resource.Id.fragmentErrorContainer).FindViewById<TextView>(Resource.Id.errorMessage).Text;

        [Fact]
        public void OfflineBannerAndErrorPageUntilTheNetworkIsBack()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            // The network is off before launch so the very first load happens offline.
            Device.Network = false;
            Device.Launch();

            Assert.Equal(ViewStates.Visible, Status.Visibility);
            Assert.Equal(Device.Top.GetString(Resource.String.htmlStatusInterceptWifi), Status.Text);
            Assert.Contains("No connection", ErrorText);
            Device.Network = true;
            // Bringing the network back hides the banner without any tap.
            Assert.Equal(ViewStates.Gone, Status.Visibility);

            Device.Network = false;
            Page.TapLink(app.Url + "site/about.html");
            Device.Network = true;
            // Retry loads the link that failed offline, not the home page.
            ErrorButton(Resource.Id.btnRetry).PerformClick();
            Assert.Equal(app.Url + "site/about.html", Page.Url);
            Assert.Null(ErrorButton(Resource.Id.btnRetry));
        }

        [Fact]
        public void SslErrorOnTheFirstPageShowsTheErrorPage()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var listener = ServeTls(out var url);
            // The home URL in the bundled appinfo.xml is replaced by the https URL, so the first
            // page the app loads is the untrusted server.
            TestApp.Edit(Path.Combine(app.Assets, "appinfo.xml"), app.Url + "site/home.html", url);

            Device.Launch();
            listener.Stop();

            Assert.Contains("invalid certificate", ErrorText);
        }

        [Fact]
        public void SslErrorOnALaterPageAsksInADialog()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var listener = ServeTls(out var url);
            Device.Launch();

            Page.TapLink(url);
            listener.Stop();

            Assert.Equal("SSL Error", Device.Dialogs.OfType<AlertDialog>().Last(d => d.IsShowing).Title);
            // The failure on a later page leaves the WebView on home and shows no error page.
            Assert.Equal(app.Url + "site/home.html", Page.Url);
            Assert.Null(ErrorButton(Resource.Id.btnRetry));
        }

        // An https server on loopback whose certificate is self-signed, so no client trusts it.
        static TcpListener ServeTls(out string url)
        {
            var listener = TestApp.Listen(out url);
            // Same port as the listener, now with the https scheme.
            url = url.Replace("http:", "https:");
            // The certificate is valid from a day before now to a day after, so its dates do not
            // fail the check; only its self-signed issuer does.
            var cert = new CertificateRequest("CN=127.0.0.1", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            Task.Run(() =>
            {
                try
                {
                    // Each accepted connection gets one TLS handshake and nothing more; failed
                    // handshakes are swallowed so the loop goes on, and the task ends when
                    // AcceptTcpClient throws a SocketException once listener.Stop is called.
                    while (true)
                        using (var client = listener.AcceptTcpClient())
                        using (var ssl = new SslStream(client.GetStream()))
                            try { ssl.AuthenticateAsServer(cert); } catch (IOException) { } catch (AuthenticationException) { }
                }
                catch (SocketException) { }
            });
            return listener;
        }
    }
}
