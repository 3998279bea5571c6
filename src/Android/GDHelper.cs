using Android.Content;

namespace GaldaLin.TouchApp.Viewer.Android
{
    /// <summary>
    /// Access to the app policy layer. No policy layer is present in this build, so the policy is
    /// the default one (nothing disabled) and no link is taken over by it.
    /// </summary>
    public static class GDHelper
    {
        public static ANGDAppPolicy AppPolicy { get; } = new ANGDAppPolicy();

        /// <summary>
        /// True when the policy layer opened the link itself; false leaves it to the caller.
        /// </summary>
        public static bool HandleLink(Context context, string url)
        {
            return false;
        }
    }
}
