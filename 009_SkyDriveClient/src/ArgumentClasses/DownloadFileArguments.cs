/*
 * Pairs the HTTP request for a file download with a caller-supplied state object.
 */
using System.Net;

namespace SkyDriveClient.ArgumentClasses
{
   public class DownloadFileArguments
    {
        public HttpWebRequest Request { get; set; }
        public object State { get; set; }
    }
}
