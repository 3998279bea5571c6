/*
 * Holds the platform-independent app core: lazily loaded build info, the bundled app info and the
 * current app info, plus unique file naming. Platform subclasses supply the paths, the file
 * access, the databases and the two loaders. CurrentAppInfo is cached until SaveAppInfo or
 * ReloadAppInfo clears it, so the next read loads the file again. IsDisabled can be overridden in
 * memory without changing the stored app info.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using GaldaLin.TouchApp.Viewer.Utils;

namespace GaldaLin.TouchApp.Viewer
{
    /// <summary>
    /// The platform-neutral part of the app core; the platform supplies paths, databases and the
    /// two bundled config files.
    /// </summary>
    internal abstract class AppCoreBase : IAppCoreInstance
    {
        public abstract string DataPath { get; }
        public abstract IFileSystemAdapter FileSys { get; }
        public abstract IPushLogDB PushLogDB { get; }
        public abstract ITenantDB TenantDB { get; }
        public abstract IAnalytics Analytics { get; }
        public abstract string DefaultUserAgent { get; }

        protected abstract AppInfo LoadBundleAppInfo();
        protected abstract BuildInfo LoadBuildInfo();

        public BuildInfo BuildInfoData
        {
            get { return _buildInfo ?? (_buildInfo = LoadBuildInfo()); }
        }

        /// <summary>
        /// The bundled appinfo.xml; null when it can't be read, which MainActivity reports.
        /// </summary>
        public AppInfo BundleAppInfo
        {
            get
            {
                try
                {
                    // A failed load is not cached, so each later read tries again and logs again.
                    return _bundleAppInfo ?? (_bundleAppInfo = LoadBundleAppInfo());
                }
                catch (Exception ex)
                {
                    TraceLog.Unexpected("AppCore", ex, "Reading the bundled appinfo.xml");
                    return null;
                }
            }
        }

        /// <summary>
        /// The saved DataPath/appinfo.xml with blanks filled from the bundle, else the bundle's.
        /// </summary>
        public AppInfo CurrentAppInfo
        {
            get
            {
                if (_currentAppInfo == null)
                {
                    if (FileSys.FileExists(AppInfoPath))
                    {
                        using (Stream s = FileSys.OpenRead(AppInfoPath))
                        {
                            _currentAppInfo = FastLoader.LoadAppInfo(s, BundleAppInfo);
                        }
                    }
                    else
                    {
                        _currentAppInfo = BundleAppInfo;
                    }
                }
                return _currentAppInfo;
            }
        }

        public bool IsPreviewApp
        {
            get { return BuildInfoData.IsPreviewApp; }
        }

        public bool IsMulti
        {
            get { return CurrentAppInfo.IsMultiTenant; }
        }

        public bool IsDisabled
        {
            // A value set here, for example the server's disabled flag, wins over the stored app
            // info for as long as this instance lives; while it is null the stored flag is used.
            get { return _isDisabled ?? CurrentAppInfo.IsDisabled; }
            set { _isDisabled = value; }
        }

        public string ShareContent
        {
            // Text that is empty or only whitespace counts as no share content and gives null.
            get { return string.IsNullOrWhiteSpace(CurrentAppInfo.ShareText) ? null : CurrentAppInfo.ShareText; }
        }

        public Task SaveAppInfo(AppInfo info)
        {
            // Runs on a thread-pool thread. The cache is cleared only after the file is written,
            // so a read during the write still returns the old info.
            return Task.Run(() =>
            {
                using (Stream s = FileSys.OpenWrite(AppInfoPath))
                {
                    new XmlSerializer(typeof(AppInfo)).Serialize(s, info);
                }
                _currentAppInfo = null;
            });
        }

        public void ReloadAppInfo()
        {
            _currentAppInfo = null;
        }

        public string GetUniqueFileName(string dir)
        {
            string name;
            do
            {
                // Format "N" gives 32 hex digits with no dashes; the loop draws again only if a
                // file of that name already exists in dir.
                name = Guid.NewGuid().ToString("N");
            } while (FileSys.FileExists(Path.Combine(dir, name)));
            return name;
        }

        public string GetUniqueFilePath(string dir)
        {
            return Path.Combine(dir, GetUniqueFileName(dir));
        }

        string AppInfoPath
        {
            get { return Path.Combine(DataPath, "appinfo.xml"); }
        }

        BuildInfo _buildInfo;
        AppInfo _bundleAppInfo;
        AppInfo _currentAppInfo;
        bool? _isDisabled;
    }
}
