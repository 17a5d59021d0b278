using System;
using System.Text.RegularExpressions;

/// <summary>
/// Where the services are: their real addresses, or the local replacement that the setting CLOUD_SERVICES_URL
/// names. Then "https://host/x" becomes CLOUD_SERVICES_URL + "/host/x", also where an address is URL-encoded
/// inside another (a redirect_uri). One file, compiled into each cloud client, the providers and the app.
/// </summary>
internal static class ServiceUrl
{
    public static string Of(string url)
    {
        string local = Environment.GetEnvironmentVariable("CLOUD_SERVICES_URL");
        if (string.IsNullOrEmpty(local)) return url;
        local = local.TrimEnd('/') + "/";
        return Regex.Replace(url, "https?(://|%3a%2f%2f)", m => m.Groups[1].Value == "://" ? local : Uri.EscapeDataString(local), RegexOptions.IgnoreCase);
    }
}
