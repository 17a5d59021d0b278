using System.Collections.Generic;

namespace SkyDriveClient.ObjectClasses
{
    /// <summary>
    /// A listing as the service sends it: the items under "data".
    /// </summary>
    public class SkyDriveFiles
    {
        public List<SkyDriveFileItem> data;
    }
}
