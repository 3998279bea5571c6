using SQLite.Net.Attributes;

namespace GaldaLin.TouchApp.Viewer
{
    /// <summary>
    /// An organisation of a multitenant app, as the server's tenant list gives it.
    /// </summary>
    public class Tenant
    {
        [PrimaryKey]
        public int Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string FooterUrl { get; set; }
        public string SplashUrl { get; set; }
        public string IconUrl { get; set; }
        public bool Hidden { get; set; }
        public int DisplayOrder { get; set; }
        /// <summary>
        /// Notification hub tag of the tenant's pushes.
        /// </summary>
        public string Tag { get; set; }
    }
}
