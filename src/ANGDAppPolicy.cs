using System;
using System.Xml.Serialization;
using Android.Content;
using Android.OS;
using Android.Gms.Analytics;
using Android.Views;
using Android.Graphics;
using Android.App;
using Android.Media;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using Android.Views.InputMethods;

namespace GaldaLin.TouchApp.Viewer
{
    /// <summary>
    /// App policy settings controlling app behaviour
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ANGDAppPolicy
    {
        /// <summary>
        /// Creates instance
        /// </summary>
        public ANGDAppPolicy()
        {
        }

        /// <summary>
        /// ANGD API Version
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Disable the "Open New Window"
        /// </summary>
        public bool DisableOpenNewWindow { get; set; }
        /// <summary>
        /// Disables the ability to open URLs contained in the footer ad
        /// </summary>
        public bool DisableFooterOpenBrowser { get; set; }
        /// <summary>
        /// Disables the ability to open URLs contained in push notifications
        /// </summary>
        public bool DisablePushUrlOpenBrowser { get; set; }
    }
}
