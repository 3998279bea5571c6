// Stand-in for Android's Android.Net.Http.SslError: the certificate fault a WebView reports for a url.
namespace Android.Net.Http
{
    public enum SslErrorType { Notyetvalid = 0, Expired = 1, Idmismatch = 2, Untrusted = 3, DateInvalid = 4, Invalid = 5 }

    public partial class SslError : Java.Lang.Object
    {
        public SslError(SslErrorType error, string url)
        {
            PrimaryError = error;
            Url = url;
        }

        public SslErrorType PrimaryError { get; }
        public string Url { get; }
    }
}
