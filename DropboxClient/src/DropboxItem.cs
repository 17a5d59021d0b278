using System;

namespace DropboxClient
{
    /// <summary>
    /// A file or folder of the account. Path is the folder that holds it, in Dropbox form ("/" for the
    /// root, else "/Docs/Sub"); Thumbnail is the item's own path when Dropbox makes thumbnails of its type.
    /// </summary>
    public class DropboxItem
    {
        public bool IsDir { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public DateTime modified { get; set; }
        public long Size { get; set; }
        public bool HasThumbnail { get; set; }
        public string Thumbnail { get; set; }
    }
}
