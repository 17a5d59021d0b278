/*
 * Describes an upload: the source stream, target file and folder names, caller state, and an
 * AutoCloseStream flag.
 */
using System.IO;

namespace SkyDriveClient
{
    public class UploadFileArguments
    {
        public Stream FileStream{get;set;}
        public string FileName{get;set;}
        public string FolderName{get;set;}
        public object State{get;set;}
        public bool AutoCloseStream{get;set;}
    }
}
