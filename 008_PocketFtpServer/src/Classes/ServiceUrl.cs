using System;
using System.Text.RegularExpressions;

namespace PocketFtpServer.Classes
{
    /// <summary>
    /// Where the outside pages the app reads are (YouTube's watch page): their real addresses, or the local
    /// replacement that the setting CLOUD_SERVICES_URL names, as for the cloud clients. Then "http://host/x"
    /// becomes CLOUD_SERVICES_URL + "/host/x".
    /// </summary>
    public static class ServiceUrl
    {
        public static string Of(string url)
        {
            string local = Environment.GetEnvironmentVariable("CLOUD_SERVICES_URL");
            if (string.IsNullOrEmpty(local)) return url;
            return Regex.Replace(url, "^https?://", local.TrimEnd('/') + "/", RegexOptions.IgnoreCase);
        }
    }
}
