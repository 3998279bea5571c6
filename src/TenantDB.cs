/*
 * Keeps tenants and their per-device settings in two SQLite tables that share the tenant Id as
 * key, and syncs them with the server's tenant list for the current app. Each path here that adds
 * a tenant also inserts a default TenantSettings row, unless one already exists, which later
 * updates then keep. Icons and splash images are downloaded into the data folder, and their paths
 * are stored in TenantSettings and in preferences. DownloadIcon, DownloadSplash and
 * UpdateTenantList log their failures and return normally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite.Net;

namespace GaldaLin.TouchApp.Viewer
{
    /// <summary>
    /// Tenants of a multitenant app from the server, with their settings, icons and splash kept on
    /// the device.
    /// </summary>
    class TenantDB : ITenantDB
    {
        private const string TAG = "TenantDB";
        /// <summary>
        /// One static HttpClient is shared by every TenantDB instance and every request.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();
        private readonly SQLiteConnection _conn;

        public TenantDB(SQLiteConnection conn)
        {
            _conn = conn;
            _conn.CreateTable<Tenant>();
            _conn.CreateTable<TenantSettings>();
        }

        public Tenant CurrentTenant
        {
            // The chosen tenant id is kept in preferences under "current_tenant" and reads as 0
            // when unset; FindTenant returns null when no tenant has that id.
            get { return FindTenant(PersistentLayer.Instance.GetInt("current_tenant", 0)); }
        }

        public TableQuery<Tenant> Tenants
        {
            get { return _conn.Table<Tenant>(); }
        }

        public TableQuery<TenantSettings> TenantSettings
        {
            get { return _conn.Table<TenantSettings>(); }
        }

        public Uri AddTenantFromBranchLink(IDictionary<string, object> data)
        {
            // The link data keys are the tenant's property names.
            Tenant t = JObject.FromObject(data).ToObject<Tenant>();
            _conn.InsertOrReplace(t);
            // OR IGNORE keeps existing settings such as Notify and the icon path when the tenant
            // was already known, and adds default settings otherwise.
            _conn.Insert(new TenantSettings { Id = t.Id }, "OR IGNORE");
            // new Uri throws when Url is null or not absolute, and by then the rows have already
            // been written.
            return new Uri(t.Url);
        }

        public async Task<int> DownloadIcon(Tenant t, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(t.IconUrl))
                return 0;

            try
            {
                // The file name is "tenant_icon_" plus the Id plus the url's extension, so a new
                // download for the same tenant and extension overwrites the old file.
                string path = await DownloadFile(t.IconUrl, "tenant_icon_" + t.Id, cancellationToken);
                TenantSettings settings = FindSettings(t.Id) ?? new TenantSettings { Id = t.Id };
                settings.IconFileLoc = path;
                _conn.InsertOrReplace(settings);
                // Returns the tenant's Id on success, and 0 when the download is skipped or fails.
                return t.Id;
            }
            catch (Exception ex)
            {
                TraceLog.Warn(TAG, "{0} downloading icon {1} - {2}", ex.GetType().Name, t.IconUrl, ex.Message);
                return 0;
            }
        }

        public async Task DownloadSplash(Tenant t)
        {
            if (string.IsNullOrWhiteSpace(t.SplashUrl))
                return;

            try
            {
                string path = await DownloadFile(t.SplashUrl, "tenant_splash_" + t.Id, CancellationToken.None);
                // Only the last splash downloaded is remembered, because its path and source url
                // overwrite the previous values under the same two keys.
                PersistentLayer.Instance.Edit()
                    .PutString("tenant_splash_Location", path)
                    .PutString("current_splash_url", t.SplashUrl)
                    .Commit();
            }
            catch (Exception ex)
            {
                TraceLog.Warn(TAG, "{0} downloading splash {1} - {2}", ex.GetType().Name, t.SplashUrl, ex.Message);
            }
        }

        public IEnumerable<Tenant> FindMissingIcons()
        {
            return Tenants.ToList().Where(t =>
            {
                TenantSettings s = FindSettings(t.Id);
                // A visible tenant with an icon url needs a download when it has no settings, no
                // stored path, or the stored file is gone, as after UpdateTenantList clears
                // IconFileLoc.
                return !t.Hidden && !string.IsNullOrWhiteSpace(t.IconUrl) && (s == null || s.IconFileLoc == null || !File.Exists(s.IconFileLoc));
            }).ToList();
        }

        public TenantSettings FindSettings(int id)
        {
            return _conn.Find<TenantSettings>(id);
        }

        public Tenant FindTenant(int id)
        {
            return _conn.Find<Tenant>(id);
        }

        public IEnumerable<string> NotifyList()
        {
            // Gives the tags of tenants whose settings have Notify set; the inner join leaves out
            // any tenant without a settings row.
            return _conn.QueryScalars<string>("SELECT t.Tag FROM Tenant t JOIN TenantSettings s ON s.Id = t.Id WHERE s.Notify");
        }

        public void ScheduleDownloadSplash(Tenant t)
        {
            // The caller is not told when the splash is ready, and DownloadSplash's own catch
            // handles its failures.
            Task.Run(() => DownloadSplash(t));
        }

        public void UnsubscribeAllTenants()
        {
            _conn.Execute("UPDATE TenantSettings SET Notify = 0");
        }

        public void UnsubscribeTenant(Tenant tenant)
        {
            UnsubscribeTenant(tenant.Id);
        }

        public void UnsubscribeTenant(int tenantId)
        {
            _conn.Execute("UPDATE TenantSettings SET Notify = 0 WHERE Id = ?", tenantId);
        }

        public int UpdateSetting(TenantSettings setting)
        {
            return _conn.Update(setting);
        }

        public int UpdateSetting(IEnumerable<TenantSettings> settings)
        {
            return _conn.UpdateAll(settings);
        }

        public async Task UpdateTenantList()
        {
            try
            {
                string url = AppCore.BuildInfoData.ServiceUrl + "apps/" + AppCore.CurrentAppInfo.AppID + "/tenants";
                List<Tenant> tenants = JsonConvert.DeserializeObject<List<Tenant>>(await _http.GetStringAsync(url));
                // The deletions and inserts run in one transaction, and SQLite.Net rolls it back
                // when an exception escapes, so a failed update keeps the old list.
                _conn.RunInTransaction(() =>
                {
                    // Tenants missing from the download are removed together with their settings;
                    // stored ids 1, 2, 3 and a download of 2, 3, 4 delete 1 and add 4.
                    foreach (Tenant gone in Tenants.ToList().Where(o => !tenants.Any(t => t.Id == o.Id)))
                    {
                        _conn.Delete<Tenant>(gone.Id);
                        _conn.Delete<TenantSettings>(gone.Id);
                    }
                    foreach (Tenant t in tenants)
                    {
                        // A changed icon url makes the stored icon stale.
                        Tenant old = FindTenant(t.Id);
                        if (old != null && old.IconUrl != t.IconUrl)
                            _conn.Execute("UPDATE TenantSettings SET IconFileLoc = NULL WHERE Id = ?", t.Id);
                        _conn.InsertOrReplace(t);
                        // An existing settings row is kept, so Notify and a still-valid icon path
                        // survive the refresh.
                        _conn.Insert(new TenantSettings { Id = t.Id }, "OR IGNORE");
                    }
                });
            }
            catch (Exception ex)
            {
                TraceLog.Warn(TAG, "{0} updating tenant list - {1}", ex.GetType().Name, ex.Message);
            }
        }

        /// <summary>
        /// Stores the url's content as name plus the url's extension in the data folder; returns the path.
        /// </summary>
        private static async Task<string> DownloadFile(string url, string name, CancellationToken cancellationToken)
        {
            // The extension comes from the url's path only, so a path ending in icon.png followed
            // by a query gives .png, and a path without an extension gives none.
            string path = Path.Combine(AppCore.DataPath, name + Path.GetExtension(new Uri(url).AbsolutePath));
            using (HttpResponseMessage response = await _http.GetAsync(url, cancellationToken))
            {
                // A non-success status throws HttpRequestException before File.Create runs, so an
                // older file at the same path is kept.
                response.EnsureSuccessStatusCode();
                using (Stream file = File.Create(path))
                {
                    await response.Content.CopyToAsync(file);
                }
            }
            return path;
        }
    }
}
