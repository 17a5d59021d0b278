/*
 * Adds a list of drive items to the base outcome.
 */
using System.Collections.Generic;

namespace GoogleDriveClient.Classes
{
    public class GetFilesArgs : DefaultOperationArgs
    {
        public List<GoogleDriveItem> Files { get; set; }
        public GetFilesArgs()
        {
            // Files starts as an empty list rather than null.
            this.Files = new List<GoogleDriveItem>();
        }
    }
}
