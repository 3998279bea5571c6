/*
 * Declares the app-wide state and services behind the AppCore facade: build and app settings, data
 * paths, file system, databases, analytics, plus saving and reloading app info.
 */
using System.Threading.Tasks;
using GaldaLin.TouchApp.Viewer.Utils;

namespace GaldaLin.TouchApp.Viewer
{
    /// <summary>
    /// What the AppCore facade forwards to.
    /// </summary>
    internal interface IAppCoreInstance
    {
        bool IsPreviewApp { get; }
        bool IsMulti { get; }
        /// <summary>
        /// IsDisabled is the only member that implementations must let callers set.
        /// </summary>
        bool IsDisabled { get; set; }
        string ShareContent { get; }
        string DataPath { get; }
        IFileSystemAdapter FileSys { get; }
        IPushLogDB PushLogDB { get; }
        ITenantDB TenantDB { get; }
        IAnalytics Analytics { get; }
        BuildInfo BuildInfoData { get; }
        AppInfo BundleAppInfo { get; }
        AppInfo CurrentAppInfo { get; }
        string DefaultUserAgent { get; }
        Task SaveAppInfo(AppInfo info);
        void ReloadAppInfo();
        string GetUniqueFilePath(string dir);
        string GetUniqueFileName(string dir);
    }
}
