/*
 * Describes one drive entry, file or folder, with its IDs, parent, path, dates, size, download
 * address and thumbnail, and ToString joins its name, ID and path.
 */
using System;

namespace GoogleDriveClient.Classes
{
    public class GoogleDriveItem
    {
        public bool IsShared { get; set; }
        public string Name { get; set; }
        public bool IsFolder { get; set; }
        public string Thumbnail;
        public DateTime CreationDate { get; set; }
        public DateTime ModificationDate { get; set; }
        public Int64 Size { get; set; }
        public string InternalID { get; set; }
        public string ParentID { get; set; }
        public string FullPath { get; set; }
        public string DownloadURL { get; set; }
        public GoogleDriveItem()
        {
            // Thumbnail starts empty and IsDirectThumbnail starts true, while the other strings
            // stay null until they are set.
            this.Thumbnail = "";
            this.IsDirectThumbnail = true;
          
        }
        public string NativeType { get; set; }
            
        public override string ToString()
        {
            // Example: Name "a.txt", ID "x1" and path "/a.txt" give "a.txt,x1, /a.txt", with a
            // space only after the second comma.
            return string.Format("{0},{1}, {2}", Name, InternalID, FullPath);
        }
        public bool IsDirectThumbnail { get; set; }
    }
}
