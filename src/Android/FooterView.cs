using Android.Content;
using Android.Util;
using Android.Webkit;

namespace GaldaLin.TouchApp.Viewer.Android
{
    /// <summary>
    /// The web view showing the footer page under the main page.
    /// </summary>
    public class FooterView : WebView
    {
        public FooterView(Context context) : base(context)
        {
        }

        public FooterView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// The tallest the footer may be, in dp; MainActivity sets it to 20% of the screen height.
        /// </summary>
        public int Footer_Too_High_DP { get; set; }
    }
}
