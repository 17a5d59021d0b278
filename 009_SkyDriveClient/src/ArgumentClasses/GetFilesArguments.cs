/*
 * Pairs the HTTP request for a file listing with caller-supplied state.
 */
using System.Net;

namespace SkyDriveClient.ArgumentClasses
{
    public class GetFilesArguments
    {
        public HttpWebRequest Request{get;set;}
        public object State{get;set;}
    }
}
