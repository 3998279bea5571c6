/*
 * xUnit tests that drive the Android viewer through the simulated Device against a TestApp serving
 * app "2002". They cover the Settings route to the tenant chooser, what choosing a tenant stores
 * and shows, and how TenantDB refreshes its list, builds notification tags and finds missing
 * icons. Each test returns at once when Isolated.Enter() is true, otherwise starts the app and
 * mostly launches the device. UI tests chain the helpers: Choose calls OpenChooser and then Pick.
 * Database tests instead change the served tenants.json through Serve and read TenantDB directly.
 */
using System.IO;
using System.Linq;
using Android.Host;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android;
using Microsoft.WindowsAzure.Messaging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GaldaLin.TouchApp.Viewer.Tests
{
    public class TenantTests
    {
        // Main screen -> Settings -> "Choose <title>" -> the chooser once it lists the served tenants.
        static ChooseTenantActivity OpenChooser()
        {
            Device.SelectMenuItem(Resource.Id.menuSettings);
            Device.Top.FindViewById<Button>(Resource.Id.btnChangeTenant).PerformClick();
            var chooser = Assert.IsType<ChooseTenantActivity>(Device.Top);
            // Rows are filled in asynchronously, so this waits until exactly three exist; if the
            // served data ever shows a different number of tenants, every caller fails here.
            Assert.True(Device.WaitFor(() => List(chooser).ChildCount == 3));
            return chooser;
        }

        static ListView List(ChooseTenantActivity c) => c.FindViewById<ListView>(Resource.Id.lstTenantList);

        /// <summary>
        /// Rows only returns the child views the ListView has created, so callers rely on all three
        /// rows being laid out.
        /// </summary>
        static View[] Rows(ChooseTenantActivity c) => Enumerable.Range(0, List(c).ChildCount).Select(List(c).GetChildAt).ToArray();

        static void Pick(ChooseTenantActivity c, string name)
        {
            // If no row shows the name, FindIndex gives -1 and the indexing on the next line
            // throws.
            int i = System.Array.FindIndex(Rows(c), r => r.FindViewById<TextView>(Resource.Id.TenantName).Text == name);
            // Passes the row, its position and the adapter's id, as a real tap would.
            List(c).PerformItemClick(Rows(c)[i], i, List(c).Adapter.GetItemId(i));
        }

        static MainActivity Choose(string name)
        {
            Pick(OpenChooser(), name);
            // Choose succeeds only once MainActivity is back on top, which fails the test for a
            // tenant the chooser refuses.
            Assert.True(Device.WaitFor(() => Device.Top is MainActivity));
            return (MainActivity)Device.Top;
        }

        static string Served(TestApp app, string file) => app.Url + "site/tenants/" + file;

        [Fact]
        public void SettingsOffersTheChooserForAMultiTenantApp()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start("2002");
            Device.Launch();

            Device.SelectMenuItem(Resource.Id.menuSettings);
            var button = Device.Top.FindViewById<Button>(Resource.Id.btnChangeTenant);
            Assert.Equal(ViewStates.Visible, button.Visibility);
            Assert.Contains("Choose Campus", button.Text);
            button.PerformClick();
            Assert.IsType<ChooseTenantActivity>(Device.Top);
        }

        [Fact]
        public void ChooserListsVisibleTenantsInOrderWithTheirIcons()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start("2002");
            Device.Launch();

            var chooser = OpenChooser();

            // The expected order is South, North, West and not id order, so the chooser must keep
            // the served order.
            Assert.Equal(new[] { "South Campus", "North Campus", "West Campus" }, Rows(chooser).Select(r => r.FindViewById<TextView>(Resource.Id.TenantName).Text));
            Assert.True(Device.WaitFor(() => Rows(chooser).All(r => r.FindViewById<ImageView>(Resource.Id.TenantImage).ImageBitmap != null)));
            // Icons are saved under the data path with the tenant id in the file name, here id 3.
            Assert.True(File.Exists(Path.Combine(AppCore.DataPath, "tenant_icon_3.png")));
        }

        [Fact]
        public void ChoosingATenantWithABadUrlIsRefused()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start("2002");
            Device.Launch();
            var chooser = OpenChooser();

            Pick(chooser, "West Campus");

            Assert.Contains("Invalid link, please contact support", Device.Toasts);
            // A refused choice leaves the chooser on top, keeps current_tenant at its default 0
            // and adds no notification tag.
            Assert.Same(chooser, Device.Top);
            Assert.Equal(0, PersistentLayer.Instance.GetInt("current_tenant", 0));
            Assert.Empty(AppCore.TenantDB.NotifyList());
        }

        [Fact]
        public void ChoosingATenantSubscribesToItAndOpensItsSite()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start("2002");
            Device.Launch();
            // North is chosen first so the later checks show that choosing South replaces its
            // subscription rather than adding to it.
            Choose("North Campus");

            var main = Choose("South Campus");

            Assert.Equal(Served(app, "south_splash.png"), PersistentLayer.Instance.GetString("current_splash_url", null));
            Assert.True(File.Exists(PersistentLayer.Instance.GetString("tenant_splash_Location", null)));
            // South Campus is id 2, so only its tag tenant_2 remains, and the single hub
            // registration has to carry just that tag.
            Assert.Equal(new[] { "tenant_2" }, AppCore.TenantDB.NotifyList());
            Assert.True(Device.WaitFor(() => NotificationHub.Registrations.Single().Tags.SequenceEqual(new[] { "tenant_2" })));
            Assert.Equal(2, PersistentLayer.Instance.GetInt("current_tenant", 0));
            Assert.Equal(Served(app, "south.html"), main.FindViewById<WebView>(Resource.Id.htmlView).Url);
            Assert.Equal(Served(app, "south_footer.html"), main.FindViewById<WebView>(Resource.Id.footerView).Url);
            // Only MainActivity is left, so Settings and the chooser were closed on the way back.
            Assert.Single(Device.Activities);
        }

        [Fact]
        public void NextStartShowsTheChosenTenant()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start("2002");
            Device.Launch();
            Choose("South Campus").Finish();

            // No bundled splash to fall back on: the start needs the tenant's downloaded one.
            File.Delete(Path.Combine(app.Assets, "splash.png"));
            var main = Assert.IsType<MainActivity>(Device.Launch());

            Assert.Equal(Served(app, "south.html"), main.FindViewById<WebView>(Resource.Id.htmlView).Url);
            Assert.Equal(Served(app, "south_footer.html"), main.FindViewById<WebView>(Resource.Id.footerView).Url);
        }

        // The service's tenant list, changed by edit, then fetched again.
        static void Serve(TestApp app, System.Action<JArray> edit)
        {
            // The file is rewritten in the served app's data, then UpdateTenantList is awaited so
            // that TenantDB sees the change before the caller asserts.
            var file = Path.Combine(app.Data, "apps", "2002", "tenants.json");
            var list = JArray.Parse(File.ReadAllText(file));
            edit(list);
            File.WriteAllText(file, list.ToString());
            AppCore.TenantDB.UpdateTenantList().Wait();
        }

        [Fact]
        public void RefreshKeepsSettingsAndDropsTenantsNoLongerServed()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start("2002");
            var db = AppCore.TenantDB;
            db.UpdateTenantList().Wait();
            db.UpdateSetting(new TenantSettings { Id = 1, Notify = true, IconFileLoc = "north.png" });
            db.UpdateSetting(new TenantSettings { Id = 2, IconFileLoc = "south.png" });

            // The edits are by position: index 0 is tenant 1, index 1 is tenant 2 and index 3 is
            // tenant 4, as the assertions below show.
            Serve(app, l => { l[0]["Name"] = "North"; l[1]["IconUrl"] = Served(app, "north_icon.png"); l[3].Remove(); });

            Assert.Equal(new[] { 1, 2, 3 }, db.Tenants.ToList().Select(t => t.Id).OrderBy(i => i));
            Assert.Equal("North", db.FindTenant(1).Name);
            Assert.True(db.FindSettings(1).Notify);
            Assert.Equal("north.png", db.FindSettings(1).IconFileLoc);
            // Tenant 2's IconUrl changed, so its stored icon location is cleared. Tenant 1 was
            // only renamed, so it keeps its Notify flag and icon.
            Assert.Null(db.FindSettings(2).IconFileLoc);
            // Tenant 4 is no longer served, so its settings are dropped along with it.
            Assert.Null(db.FindSettings(4));
        }

        [Fact]
        public void NotifyListGivesTheTagsOfTenantsToNotify()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start("2002");
            var db = AppCore.TenantDB;
            db.UpdateTenantList().Wait();
            Assert.Empty(db.NotifyList());

            // Sets Notify on three tenants in one call; tags take the form "tenant_" plus the id.
            db.UpdateSetting(new[] { 1, 3, 4 }.Select(id => new TenantSettings { Id = id, Notify = true }));
            Assert.Equal(new[] { "tenant_1", "tenant_3", "tenant_4" }, db.NotifyList().OrderBy(t => t));
            db.UnsubscribeTenant(3);
            Assert.Equal(new[] { "tenant_1", "tenant_4" }, db.NotifyList().OrderBy(t => t));
            db.UnsubscribeAllTenants();
            Assert.Empty(db.NotifyList());
        }

        [Fact]
        public void MissingIconsAreThoseOfVisibleTenantsWithNoStoredIcon()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start("2002");
            var db = AppCore.TenantDB;
            // Tenant 3 gets an empty IconUrl, so it leaves the missing set. Tenant 4 is not
            // expected either, so only 1 and 2 remain.
            Serve(app, l => l[2]["IconUrl"] = "");
            Assert.Equal(new[] { 1, 2 }, db.FindMissingIcons().Select(t => t.Id).OrderBy(i => i));

            // DownloadIcon returns 2 here, the id of the tenant it stored an icon for, and
            // afterwards only tenant 1 is missing.
            Assert.Equal(2, db.DownloadIcon(db.FindTenant(2)).Result);
            Assert.Equal(new[] { 1 }, db.FindMissingIcons().Select(t => t.Id));
            // Deleting the file brings tenant 2 back, so a stored location alone does not count:
            // the file has to exist.
            File.Delete(db.FindSettings(2).IconFileLoc);
            Assert.Equal(new[] { 1, 2 }, db.FindMissingIcons().Select(t => t.Id).OrderBy(i => i));
        }
    }
}
