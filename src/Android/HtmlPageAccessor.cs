/*
 * Holds one process-wide instance whose LastPushUrl any caller may read or set.
 */
namespace GaldaLin.TouchApp.Viewer.Android
{
    public class HtmlPageAccessor
    {
        public static HtmlPageAccessor Instance { get; } = new HtmlPageAccessor();

        public string LastPushUrl { get; set; }
    }
}
