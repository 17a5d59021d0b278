using System.Collections.Generic;
using System.IO;
using DropboxClient.Classes;

namespace DropboxClient.EventArgs
{
    /// <summary>
    /// Outcome of an operation plus error text.
    /// </summary>
    public class DefaultOperationArgs
    {
        public OperationResult Result;
        public string Error;

        public DefaultOperationArgs()
        {
            Result = OperationResult.None;
            Error = "";
        }

        public DefaultOperationArgs(OperationResult result, string error)
        {
            Result = result;
            Error = error;
        }
    }

    /// <summary>
    /// A folder listing; Files is null when the listing failed.
    /// </summary>
    public class GetFilesArgs : DefaultOperationArgs
    {
        public List<DropboxItem> Files { get; set; }
    }

    /// <summary>
    /// A download: the content (owned by the caller) and its size in bytes (-1 when the service sends none).
    /// </summary>
    public class DownloadFileArgs : DefaultOperationArgs
    {
        public Stream FileStream { get; set; }
        public long DownloadedSize { get; set; }
    }
}
