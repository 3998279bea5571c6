/*
 * Covers the sign-up screen of preview builds: field checks, refusals from the service, a
 * successful sign-up that loads the previewed app, and the demo button that returns to the bundled
 * app. Tests start TestApp with preview set, which makes the sign-up screen the first activity,
 * and fill it in through Submit. A successful sign-up writes appinfo.xml under AppCore.DataPath.
 * Tests read that file to see what was saved, and check that it is gone after the demo. Files on
 * the service side under the TestApp data folder are edited or deleted before launch to shape the
 * service's answers.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Host;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android;
using Microsoft.WindowsAzure.Messaging;
using Xunit;

namespace GaldaLin.TouchApp.Viewer.Tests
{
    public class PreviewTests
    {
        static T View<T>(int id) where T : View => Device.Top.FindViewById<T>(id);

        // Fills in the sign-up screen (the top activity) and presses Preview.
        static void Submit(string email, string appId)
        {
            // Submit works only with the sign-up screen on top, so a wrong screen fails here
            // rather than at a missing view.
            Assert.IsType<ChoosePreviewActivity>(Device.Top);
            View<EditText>(Resource.Id.txtEmail).Text = email;
            View<EditText>(Resource.Id.txtAppId).Text = appId;
            View<Button>(Resource.Id.btnPreview).PerformClick();
        }

        static string AppInfoFile => Path.Combine(AppCore.DataPath, "appinfo.xml");

        [Fact]
        public void EmptyFieldsAreFlaggedOneAtATimeAndNothingIsSent()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start(preview: true);
            Device.Launch();

            // A single space counts as empty. Only the email is flagged; the app id gets no error
            // until the email passes.
            Submit(" ", "");
            Assert.NotNull(View<EditText>(Resource.Id.txtEmail).Error);
            Assert.Null(View<EditText>(Resource.Id.txtAppId).Error);

            Submit("demo@example.com", " ");
            Assert.NotNull(View<EditText>(Resource.Id.txtAppId).Error);
            // The progress dialog comes up only when a request goes out.
            Assert.Empty(Device.Dialogs);
            Assert.IsType<ChoosePreviewActivity>(Device.Top);
        }

        [Fact]
        public void RefusalsOfTheServiceShowOnTheScreen()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start(preview: true);
            Device.Launch();
            var status = View<TextView>(Resource.Id.lblStatus);

            Submit("demo@example.com", "9999");
            // The status text is passed as the failure message, so a wrong refusal shows what was
            // actually displayed.
            Assert.True(Device.WaitFor(() => status.Text == "Unknown App ID 9999."), status.Text);
            Submit("nobody@example.com", "1001");
            Assert.True(Device.WaitFor(() => status.Text == "nobody@example.com is not a user of App ID 1001."), status.Text);
            // Neither refusal saves an appinfo.xml, and the sign-up screen stays open.
            Assert.False(File.Exists(AppInfoFile));
            Assert.IsType<ChoosePreviewActivity>(Device.Top);
        }

        [Fact]
        public void SignUpOpensThePreviewAndDemoTheBundledApp()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start(preview: true);
            string server = Path.Combine(app.Data, "apps", "1001");
            // The server's app info now points at about.html instead of home.html. Loading
            // about.html therefore shows the info came from the service, not from the bundle.
            TestApp.Edit(Path.Combine(server, "appinfo.xml"), "home.html</WebUrl>", "about.html</WebUrl>");
            Device.Launch();

            Submit("demo@example.com", "1001");
            Assert.True(Device.WaitFor(() => Device.Top is MainActivity));
            Assert.Equal(app.Url + "site/about.html", View<WebView>(Resource.Id.htmlView).Url);
            // Sign-up also registers with the notification hub under a tag for the app id.
            Assert.True(Device.WaitFor(() => NotificationHub.Registrations.Any(r => r.Tags.Contains("appId_1001"))));
            // The saved info names the downloaded splash file, and its bytes must match the
            // service's splash.png.
            string splash = XDocument.Load(AppInfoFile).Root.Element("SplashImgName").Value;
            Assert.Equal(File.ReadAllBytes(Path.Combine(app.Data, "site", "splash.png")), File.ReadAllBytes(splash));

            // Next start: the launcher opens the saved app, its splash from the downloaded file (no bundled one to fall
            // back on).
            Device.Top.Finish();
            // With the bundled splash moved aside, the launch can only use the downloaded one. The
            // file is moved back afterwards so later steps see the assets unchanged.
            string bundled = Path.Combine(app.Assets, "splash.png");
            File.Move(bundled, bundled + ".off");
            Assert.IsType<MainActivity>(Device.Launch());
            File.Move(bundled + ".off", bundled);

            Device.SelectMenuItem(Resource.Id.menuSettings);
            View<Button>(Resource.Id.btnChangePreview).PerformClick();
            Assert.IsType<ChoosePreviewActivity>(Device.Top);
            // Change Preview refills the fields with the saved email and app id.
            Assert.Equal("demo@example.com", View<EditText>(Resource.Id.txtEmail).Text);
            Assert.Equal("1001", View<EditText>(Resource.Id.txtAppId).Text);

            Assert.True(Device.WaitFor(() => AppCore.PushLogDB.GetLogs().Any()));
            // Deleting the service's log and planting a file in the cache makes the demo's
            // clearing visible: the cached file and the stored messages must both be gone
            // afterwards.
            File.Delete(Path.Combine(server, "pushlog.json"));
            string cached = Path.Combine(Cache.CachePath, "page");
            File.WriteAllText(cached, "");
            View<Button>(Resource.Id.btnDemo).PerformClick();
            Assert.IsType<MainActivity>(Device.Top);
            // Demo returns to the bundled app's home.html and deletes the saved app info.
            Assert.Equal(app.Url + "site/home.html", View<WebView>(Resource.Id.htmlView).Url);
            Assert.False(File.Exists(AppInfoFile));
            Assert.False(File.Exists(cached));
            Assert.Empty(AppCore.PushLogDB.GetLogs());
        }

        [Fact]
        public void MultiTenantAppIsWarnedOfAndAMissingSplashDoesNotStopTheSignUp()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start(preview: true);
            // The service's splash is deleted before launch, so the sign-up has no splash to
            // fetch.
            File.Delete(Path.Combine(app.Data, "site", "splash.png"));
            Device.Launch();

            Submit("student@example.com", "2002");
            AlertDialog warning = null;
            // The warning is the last showing AlertDialog that has a title. The sign-up screen
            // stays until its positive button is pressed.
            Assert.True(Device.WaitFor(() => (warning = Device.Dialogs.OfType<AlertDialog>().LastOrDefault(d => d.IsShowing && d.Title != null)) != null));
            Assert.IsType<ChoosePreviewActivity>(Device.Top);
            warning.Press(DialogButton.Positive);
            Assert.IsType<MainActivity>(Device.Top);
            // Once the warning is accepted, the saved info carries app id 2002.
            Assert.Contains("<AppID>2002</AppID>", File.ReadAllText(AppInfoFile));
        }

        [Fact]
        public void ChoosePreviewIsHiddenOutsidePreviewBuilds()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            Device.Launch();
            Device.SelectMenuItem(Resource.Id.menuSettings);
            // In a build started without preview, the Change Preview button is Gone.
            Assert.Equal(ViewStates.Gone, View<Button>(Resource.Id.btnChangePreview).Visibility);
        }
    }
}
