namespace GaldaLin.TouchApp.Viewer.Webservice
{
    public static class HttpRequestHelper
    {
        /// <summary>
        /// Timeout in milliseconds for requests to the cloud service and their reads and writes.
        /// </summary>
        public const int READ_WRITE_TIMEOUT = 30000;
    }
}
