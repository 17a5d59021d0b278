/*
 * Adds the downloaded content stream and its byte size to the base outcome.
 */
using System;
using System.IO;

namespace GoogleDriveClient.Classes
{
   public class DownloadFileArgs :DefaultOperationArgs 
    {
        public Int64 FileSize { get; set; }
        public Stream FileStream { get; set; }
    }
}
