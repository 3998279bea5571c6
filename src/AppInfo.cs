/*
 * A plain settings object with no logic; each property has a public getter and setter, which
 * XmlSerializer needs to write and read it.
 */
namespace GaldaLin.TouchApp.Viewer
{
    /// <summary>
    /// The app's settings, stored as appinfo.xml (XmlSerializer, an element per property).
    /// </summary>
    public class AppInfo
    {
        public enum BuildType
        {
            Simple,
            Unpublished,
            Published
        }

        public string AppID { get; set; }
        public string WebUrl { get; set; }
        public string FooterBaseUri { get; set; }
        public string UserAgent { get; set; }
        public bool EnableZoom { get; set; }
        public bool EnableZoomUI { get; set; }
        public string Orientation { get; set; }
        public string SplashImgName { get; set; }
        public string SplashImageURL { get; set; }
        /// <summary>
        /// XmlSerializer writes the enum by member name, so renaming a BuildType member stops files
        /// that hold the old name from loading.
        /// </summary>
        public BuildType Build { get; set; }
        public int AppType { get; set; }
        public bool IsMultiTenant { get; set; }
        public string MultiTenantTitle { get; set; }
        public bool ShowChooseTenant { get; set; }
        public bool CacheEnabledAndroid { get; set; }
        public bool IsDisabled { get; set; }
        public string ShareText { get; set; }
    }
}
