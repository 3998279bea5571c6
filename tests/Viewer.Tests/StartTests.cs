using System.Linq;
using Android.Host;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android;
using Xunit;

namespace GaldaLin.TouchApp.Viewer.Tests
{
    public class StartTests
    {
        [Fact]
        public void LauncherOpensTheMainScreenOnTheHomePage()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();

            Device.Launch();

            var main = Assert.IsType<MainActivity>(Device.Top);
            var page = main.FindViewById<WebView>(Resource.Id.htmlView);
            Assert.Equal(app.Url + "site/home.html", page.Url);
            Assert.Contains("about.html", page.PageText);
        }
    }
}
