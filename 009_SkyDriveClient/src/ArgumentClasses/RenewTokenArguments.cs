/*
 * Pairs the HTTP request for a token renewal with caller-supplied state.
 */
using System.Net;
using SkyDriveClient;
namespace SkyDriveClient.ArgumentClasses
{
    public class RenewTokenArguments
    {
        public HttpWebRequest Request{get;set;}
        public object State{get;set;}
    }
}
