// Stand-in for Android's Android.Net: Uri over its text form, and connectivity driven by the host's network switch.
using System;
using System.Linq;
using Android.Host;

namespace Android.Net
{
    public partial class Uri : Java.Lang.Object
    {
        readonly string text;
        readonly System.Uri abs;
        Uri(string s) { text = s; System.Uri.TryCreate(s, UriKind.Absolute, out abs); }
        public static Uri Parse(string s) => new Uri(s);
        public static Uri FromFile(Java.IO.File f) => new Uri(new System.Uri(f.AbsolutePath).AbsoluteUri);
        public string Scheme => abs?.Scheme ?? (text.Contains(':') ? text.Substring(0, text.IndexOf(':')) : null);
        public string Host => abs != null && abs.HostNameType != UriHostNameType.Unknown ? abs.Host : null;
        public string Path => abs == null ? null : abs.IsFile ? abs.LocalPath : System.Uri.UnescapeDataString(abs.AbsolutePath);
        public override string ToString() => text;
        public override bool Equals(object o) => o is Uri u && u.text == text;
        public override int GetHashCode() => text.GetHashCode();

        // As Android's builder: no authority gives "scheme:path", the path's segments encoded.
        public partial class Builder : Java.Lang.Object
        {
            string scheme, path = "";
            public Builder Scheme(string s) { scheme = s; return this; }
            public Builder Path(string p) { path = p; return this; }
            public Uri Build() => new Uri(scheme + ":" + string.Join("/", path.Split('/').Select(System.Uri.EscapeDataString)));
        }
    }

    public partial class NetworkInfo : Java.Lang.Object
    {
        internal NetworkInfo() { }
        /// <summary>
        /// Always true in this stub, whereas Android reports the network's real state; here a
        /// missing network shows only as a null ActiveNetworkInfo.
        /// </summary>
        public bool IsConnected => true;
        public bool IsConnectedOrConnecting => true;
    }

    public partial class ConnectivityManager : Java.Lang.Object
    {
        public const string ConnectivityAction = "android.net.conn.CONNECTIVITY_CHANGE", ExtraNoConnectivity = "noConnectivity";
        internal ConnectivityManager() { }
        public NetworkInfo ActiveNetworkInfo => Device.Network ? new NetworkInfo() : null;
    }
}
