using SQLite.Net.Attributes;

namespace GaldaLin.TouchApp.Viewer
{
    /// <summary>
    /// The device's own settings for a tenant; Id is the tenant's id.
    /// </summary>
    public class TenantSettings
    {
        [PrimaryKey]
        public int Id { get; set; }
        public bool Notify { get; set; }
        /// <summary>
        /// Path of the downloaded icon, null until DownloadIcon stores one.
        /// </summary>
        public string IconFileLoc { get; set; }
    }
}
