/*
 * Checks that an app the service marks as disabled shows the disabled screen at launch and in
 * place of the settings and messages screens. The test disables the app in the service's data,
 * then kills the service and leaves a listener that never answers on its port. Working offline
 * from then on, it relaunches the app and opens settings and the message log, expecting the one
 * disabled screen each time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Android.Host;
using GaldaLin.TouchApp.Viewer.Android;
using Xunit;

namespace GaldaLin.TouchApp.Viewer.Tests
{
    public class DisabledTests
    {
        [Fact]
        public void DisabledAppShowsTheDisabledScreenAtStartInSettingsAndInMessages()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            // The flag is changed in the service's data, not in the assets, so it reaches the app
            // through the service.
            TestApp.Edit(Path.Combine(app.Data, "apps", "1001", "appinfo.xml"), "<IsDisabled>false", "<IsDisabled>true");

            var main = Device.Launch();
            Assert.True(Device.WaitFor(() => Device.Top is DisabledAppActivity));
            // The main screen closes itself once the disabled screen is up.
            Assert.True(main.IsFinishing);

            // The service stops answering (its port only listens), so the main screen's next ask waits and the app
            // goes on from what the service said last; pages fail at once offline.
            app.Dispose();
            var silent = new TcpListener(IPAddress.Loopback, new Uri(app.Url).Port);
            silent.Start();
            try
            {
                Device.Network = false;
                Device.Back();
                main = Device.Launch();

                Device.SelectMenuItem(Resource.Id.menuSettings);
                // Opening settings shows the single disabled screen and no second one.
                Assert.Single(Device.Activities.OfType<DisabledAppActivity>());
                Assert.IsType<DisabledAppActivity>(Device.Top);
                Device.Back();
                Assert.Same(main, Device.Top);

                main.FindViewById<FooterView>(Resource.Id.footerView).TapLink("native://pushlog");
                Assert.Single(Device.Activities.OfType<DisabledAppActivity>());
                Assert.IsType<DisabledAppActivity>(Device.Top);
                // Neither the settings screen nor the message list was opened behind the disabled
                // screen.
                Assert.DoesNotContain(Device.Activities, a => a is SettingsActivity || a is PushLogListActivity);
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
