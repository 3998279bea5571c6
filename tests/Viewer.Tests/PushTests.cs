/*
 * Checks push messages end to end. At launch the app registers with GCM and the notification hub.
 * A message sent through the hub shows a notification, and tapping it either loads its url in the
 * main page view or hands the url to another app. Send builds the hub payload and expects it to
 * reach exactly one registration and to show exactly one notification. The message tests reuse
 * MessagesTests.Launch, so the first refresh is done before anything is sent.
 */
using System.Collections.Generic;
using Android.App;
using Android.Host;
using Android.Webkit;
using Gcm.Client;
using GaldaLin.TouchApp.Viewer.Android;
using ME.Leolin.Shortcutbadger;
using Microsoft.WindowsAzure.Messaging;
using Xunit;

namespace GaldaLin.TouchApp.Viewer.Tests
{
    public class PushTests
    {
        [Fact]
        public void AppRegistersWithGcmAndTheHubWithItsTags()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start(preview: true);
            // Saving the current app info first makes the preview build start as already signed
            // up.
            AppCore.SaveAppInfo(AppCore.CurrentAppInfo).Wait(); // signed up before

            Device.Launch();

            Assert.True(Device.WaitFor(() => NotificationHub.Registrations.Count == 1));
            var registration = NotificationHub.Registrations[0];
            // The hub registration carries the device's GCM registration id and only the app id
            // tag.
            Assert.Equal(GcmClient.GetRegistrationId(Application.Context), registration.PNSHandle);
            Assert.Equal(new[] { "appId_1001" }, registration.Tags);
        }

        [Fact]
        public void MessageShowsANotificationAndBadgeAndItsTapLoadsTheUrl()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var main = MessagesTests.Launch();
            // Message 13 is added to the service log too, so the badge count reaches 13.
            MessagesTests.AddMessage(app, 13, app.Url + "site/about.html");

            var (id, notification) = Send(app.Url + "site/about.html", false);
            Assert.Equal("New", notification.Title);
            Assert.Equal(13, ShortcutBadger.Count);

            Device.TapNotification(id);
            Assert.Equal(app.Url + "site/about.html", main.FindViewById<WebView>(Resource.Id.htmlView).Url);
        }

        [Fact]
        public void TappedMessageWithExtUrlOpensOutside()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var main = MessagesTests.Launch();

            // With exturl true, the url goes to exactly one other app and the main page stays on
            // home.html.
            Device.TapNotification(Send(app.Url + "site/about.html", true).Key);

            Assert.Equal(app.Url + "site/about.html", Assert.Single(Device.OtherApps).Data.ToString());
            Assert.Equal(app.Url + "site/home.html", main.FindViewById<WebView>(Resource.Id.htmlView).Url);
        }

        // Sends a message through the hub to the app's registration; returns the notification it shows.
        static KeyValuePair<int, Notification> Send(string url, bool exturl)
        {
            var data = new Dictionary<string, string> { ["title"] = "New", ["message"] = "Message 13: new.", ["url"] = url, ["exturl"] = exturl.ToString() };
            // A result of 1 means the hub reached the app's single registration.
            Assert.Equal(1, NotificationHub.Send(data));
            return Assert.Single(Device.Notifications);
        }
    }
}
