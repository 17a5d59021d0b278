/*
 * Pairs an HTTP request with an arbitrary caller state object.
 */
using System.Net;

namespace SkyDriveClient
{
    public class HttpRequestArguments
    {
        public HttpWebRequest request;
        public object state;
    }
}
