/*
 * Carries an HTTP request plus the new folder's name, description and a caller state object.
 */
using System.Net;

namespace SkyDriveClient.ArgumentClasses
{
    public class FolderCreateArguments
    {
        public HttpWebRequest Request{get;set;}
        public string FolderName{get;set;}
        public string FolderDescription{get;set;}
        public object State{get;set;}
    }
}
