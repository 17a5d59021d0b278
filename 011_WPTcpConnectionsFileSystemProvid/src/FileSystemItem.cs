using System;
using System.IO;

namespace WPTcpConnections.FileSystemProviders {
    // Single item description
    public class FileSystemItem {
        #region Storage props
        // Common file(root) items
        public FileSystemItemType Type { get; set; } // Types
        public String Name { get; set; } // Just a name
        public String Path { get; set; } // Folder name
        // Extended info
        public BaseFileSystemProvider Owner { get; set; } // The provider that owns the item
        public String OSFullPath { get; set; }
        public Int64 FileSize { get; set; } // In bytes
        public DateTime CreateTime { get; set; }
        public DateTime ChangeTime { get; set; }
        // Advanced data
        public Boolean IsValid { get; set; } // This file\folder is valid in the context of some file system action (enumeration)
        public String NativeID { get; set; } // Native system ID
        public String NativeType { get; set; } // Like file type in PhoneSystem and mimetype on web disks
        public string EnumRelativePath { get; set; } // Relative path used during recursive enumeration
        public string SourceUrl { get; set; } //download object url
        #endregion

        #region Cloud content management
        public Boolean IsShared { get; set; }
        public String SharedLink { get; set; }
        public Boolean HasThumbnail { get; set; } // A storage can return a thumbnail URL for this item
        public Boolean IsDirectThumbnail { get; set; }
        public String Thumbnail { get; set; } // A link to the thumbnail
        public object NativeObject { get; set; }
        public string NativePath { get; set; }
        #endregion

        #region Desktop OS Support
        public bool HasFileSystemAttributes { get; set; }
        public FileAttributes Attributes { get; set; }
        #endregion

        public string FullPath {
            get {
                // Root "/" already ends in a separator. Path "/" with Name "a" gives "/a", not
                // "/\a".
                if (Path == "/")
                    return Path + Name;
                else
                    return Path + ((Path != null && Path != "") ? "\\" : "") + Name;
            }
        }

        public Int64 Size { get { return FileSize; } }

        // The name of the pooled provider the item comes from (its key in the multi-storage pool)
        public String MultiSourceName { get { return Owner != null ? Owner.Name : null; } }

        public FileSystemItem() {
            HasFileSystemAttributes = false;
        }

        /// <summary>
        /// New items start valid, unshared, with no thumbnail and an empty relative path.
        /// CreateTime is the local time of creation, not the file's real time.
        /// </summary>
        public FileSystemItem(BaseFileSystemProvider owner, FileSystemItemType type, String name, String path) : this() {
            this.Type = type;
            this.Name = name;
            this.Path = path;
            this.IsValid = true;
            this.CreateTime = DateTime.Now;
            this.Owner = owner;
            this.EnumRelativePath = "";
            this.IsShared = false;
            this.HasThumbnail = false;
        }

        /// <summary>
        /// Same as the constructor above, but keeps the creation time given by the back end.
        /// </summary>
        public FileSystemItem(BaseFileSystemProvider owner, FileSystemItemType type, String name, String path, DateTime createTime)
            : this() {
            this.Type = type;
            this.Name = name;
            this.Path = path;
            this.IsValid = true;
            this.CreateTime = createTime;
            this.Owner = owner;
            this.EnumRelativePath = "";
            this.IsShared = false;
            this.HasThumbnail = false;
        }

        /// <summary>
        /// Deletes the item through its provider; with refresh the provider reads its folder again.
        /// </summary>
        public async System.Threading.Tasks.Task<Boolean> Delete(bool refresh) {
            Boolean done = await Owner.DeleteFileItem(this);
            if (refresh) await Owner.GetItems(true);
            return done;
        }

        public System.Threading.Tasks.Task<Boolean> Rename(string toName, PlatformID platform) {
            return System.Threading.Tasks.Task.Run(() => Owner.RenameFile(this, toName));
        }
    }
}
