/*
 * Reports a finished download: the result code, caller state, error text and the file content as a
 * stream, all filled by the single constructor.
 */
using System.IO;

namespace SkyDriveClient.EventArgClasses
{
    public class DownloadFileEventArgs
    {
        public Stream FileContent;
        public OperationResult Result;
        public object State;
        public string ErrorString;
        public DownloadFileEventArgs(OperationResult result, object state, string error, Stream fileContent)
        {
            Result = result;
            State = state;
            ErrorString = error;
            FileContent = fileContent;
        }
    }
}
