using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

using GaldaLin.TouchApp.Viewer.Webservice;

namespace GaldaLin.TouchApp.Viewer.Android.Webservice
{
    /// <summary>
    /// Asks the cloud service for an app's app info.
    /// </summary>
    public class ApplicationView
    {
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(HttpRequestHelper.READ_WRITE_TIMEOUT) };

        /// <summary>
        /// appInfoFile is where the app info is kept; the caller saves it there (AppCore.SaveAppInfo).
        /// </summary>
        public ApplicationView(string appInfoFile)
        {
        }

        /// <summary>
        /// Gets the app info of appId for the user email (none when email is empty); a refusal
        /// throws with the server's reason as its Message.
        /// </summary>
        public async Task<AppInfo> GetApplicationInfoBasedOnKeyAsync(string email, string appId)
        {
            string url = AppCore.BuildInfoData.ServiceUrl + "apps/" + Uri.EscapeDataString(appId) + "/appinfo";
            if (!string.IsNullOrEmpty(email))
                url += "?email=" + Uri.EscapeDataString(email);

            using (HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    string reason = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new HttpRequestException(reason, null, response.StatusCode);
                }
                using (Stream s = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    return FastLoader.LoadAppInfo(s, null);
                }
            }
        }
    }
}
