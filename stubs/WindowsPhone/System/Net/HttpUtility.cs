// Stand-in for System.Net.HttpUtility of Silverlight for Windows Phone: URL and HTML encoding, done by
// .NET's WebUtility.
namespace System.Net
{
    public static class HttpUtility
    {
        public static string UrlEncode(string url) { return WebUtility.UrlEncode(url); }

        public static string UrlDecode(string url) { return WebUtility.UrlDecode(url); }

        public static string HtmlEncode(string html) { return WebUtility.HtmlEncode(html); }

        public static string HtmlDecode(string html) { return WebUtility.HtmlDecode(html); }
    }
}
