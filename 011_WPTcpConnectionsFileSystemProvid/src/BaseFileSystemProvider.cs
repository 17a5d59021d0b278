using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Net;

namespace WPTcpConnections.FileSystemProviders {
    /// <summary>
    /// Base contract for every storage back end. Callers check the feature flags before calling an
    /// operation, so each flag has to match what the back end really supports.
    /// </summary>
    public abstract class BaseFileSystemProvider {

        /// <summary>
        /// The ID is fixed when the provider is built, and LoadFromStream has to restore the same
        /// value so saved references still resolve.
        /// </summary>
        public BaseFileSystemProvider(Guid guid) {
            UniqueID = guid;
        }

        /// <summary>
        /// Static field, so it is shared by all providers rather than overridden per subclass. Each
        /// subclass can hide it with its own field.
        /// </summary>
        public static string StorageName = "Base";
        public Guid UniqueID { get; set; } // Unique ID for this provider, must be restored on LoadFromStream

        // INTERFACE

        #region Storage control
        public abstract void LoadFromStream(Stream stream);
        /// <summary>
        /// Whatever SaveToStream writes, LoadFromStream has to read back in the same order,
        /// including UniqueID.
        /// </summary>
        public abstract void SaveToStream(Stream stream);
        public abstract void SaveToFile(string fileName);
        public abstract void LoadFromFile(string fileName);
        #endregion

        #region Properties
        public abstract string Name { get; protected set; } // The provider name
        public abstract string Account { get; set; } // User account for Internet storages
        public abstract string CurrentFolder { get; } // Path to the current virtual users folder
        #endregion

        #region Directory control
        /// <summary>
        /// With isRefresh false a back end may return a cached listing of the current folder. Pass
        /// true to force a fresh read.
        /// </summary>
        public abstract Task<List<FileSystemItem>> GetItems(Boolean isRefresh); // Get list of folder items
        public abstract Task<List<FileSystemItem>> GetItems(string folderName, bool isRefresh); // Get list of folder items
        /// <summary>
        /// Recursive listing under the given folder. Returned items carry EnumRelativePath relative
        /// to that folder, and the token source lets the caller stop a long walk.
        /// </summary>
        public abstract Task<List<FileSystemItem>> EnumerateAllItems(FileSystemItem folderName, CancellationTokenSource _cancelProcess);
        /// <summary>
        /// Takes a relative or an absolute path and returns false instead of throwing when the
        /// folder cannot be entered.
        /// </summary>
        public abstract Boolean ChangeFolder(string toFolder); // Change current folder (relative or absolute path)
        public abstract Boolean DeleteFolder(string folderName);
        public abstract Boolean CreateFolder(string createFolder, string inFolder);
        public abstract bool IsConnected(); // Quick check for connectivity status for WiFi storages

        public abstract Boolean DirectoryExists(string folderName);
        public abstract Boolean FileExists(string fileName);

        #endregion

        #region File control
        /// <summary>
        /// streamLenght is passed separately because the stream may not support Length. Progress
        /// goes through progressReporter as an int.
        /// </summary>
        public abstract Task<Boolean> UploadFileStream(string fileName,
            Stream fileStream,
            long streamLenght,
            IProgress<int> progressReporter,
            CancellationTokenSource _cancelProcess); // asynchronous generation of a file

        public abstract FileSystemItem GetFile(string fileName);
        public abstract FileSystemItem GetFolder(string folderName);

        public abstract Stream CreateFile(string fileName);
        public abstract Stream OpenFile(string fileName, FileMode mode, FileAccess access);
        public abstract Task<Stream> OpenRead(FileSystemItem file); // asynchronous return of stream
        public abstract Task<Stream> OpenThumbnail(FileSystemItem file);
        public abstract Task<Stream> OpenFullImage(FileSystemItem file);

        public abstract Boolean DeleteFile(string fileName);
        /// <summary>
        /// Use items from GetItems, because back ends may rely on NativeID or NativeObject set
        /// during listing.
        /// </summary>
        public abstract Task<Boolean> DeleteFileItem(FileSystemItem file); // FileSystemItem taken from GetItems()

        #endregion

        #region File/Folder management
        public abstract Task<Boolean> IsSubfolder(FileSystemItem file);
        public abstract Task<Boolean> IsSameFolder(FileSystemItem file);
        public abstract Task<String> ShareItem(FileSystemItem file);
        public abstract Task<string> GetDirectLink(FileSystemItem file);
        public abstract Task<Boolean> StopShareItem(FileSystemItem file);
        public abstract Boolean Rename(string fromName, string toName);
        public abstract Boolean RenameFile(FileSystemItem file, string toName);
        public abstract Boolean MoveItem(FileSystemItem file, string toName);
        public abstract Boolean CopyItem(FileSystemItem file, string toName);
        /// <summary>
        /// Per-item check, unlike CanCopy, which covers the whole back end.
        /// </summary>
        public abstract Boolean CanCopyItem(FileSystemItem file);

        #endregion

        public abstract void Unlink();

        #region Feature flags
        public abstract Boolean CanRename { get; }
        public abstract Boolean CanCreateFolders { get; }
        public abstract Boolean CanDeleteFolders { get; }
        public abstract Boolean CanCreateFiles { get; }
        public abstract Boolean CanDeleteFiles { get; }
        public abstract Boolean CanUploadFiles { get; }
        public abstract Boolean CanReadFiles { get; }
        public abstract Boolean CanMove { get; }
        public abstract Boolean CanCopy { get; }
        public abstract Boolean CanShare { get; }
        public abstract Boolean CanDeleteSharedLink { get; }
        public abstract Boolean CanGetDirectLink { get; }
        public abstract Boolean IsRootFolder { get; }
                
        public abstract FileSystemStorageTypes StorageType { get; }
        #endregion

        /// <summary>
        /// Gives a separate provider instance, so work on the clone does not change CurrentFolder
        /// on the original.
        /// </summary>
        public abstract BaseFileSystemProvider Clone();

        public abstract void CancelOperation();

        /// <summary>
        /// Identifies the back end type, unlike UniqueID, which identifies one configured instance.
        /// </summary>
        public abstract AllProviders TypeID { get; }

        // REST API authentication
        public abstract void SetAuthHeaders(HttpWebRequest request);

        public abstract Boolean UpdateFileAttributes(FileSystemItem file);

        public PlatformID PlatformID { get { return PlatformID.WinPhone; } } // The phone runs every provider
        public string LocalString { get { return Name; } } // The provider's name as the person sees it
        public string CurrentPath { get { return CurrentFolder; } }
        public string BookmarkID { get; set; } // The bookmark the provider was opened from, if any
        public string Address { get; set; } // Where the storage's files are reached over http, if they are

        /// <summary>
        /// Notes an action done on a bookmarked place, e.g. "addzip" with the archive's path.
        /// </summary>
        public Task WriteLogMessage(string action, string bookmarkID, string path, PlatformID platform) {
            return Task.Run(() => System.Diagnostics.Trace.WriteLine(bookmarkID + " " + action + " " + path));
        }

        public event OnAddFileToZip AddToZip;

        /// <summary>
        /// Hands a file of the current folder to the AddToZip handlers, which write it into the archive.
        /// </summary>
        public virtual void AddItemToZip(FileSystemItem item, string entryName, object archive) {
            using (Stream data = OpenFile(item.Name, FileMode.Open, FileAccess.Read))
                if (AddToZip != null) AddToZip(entryName, data, archive);
        }
    }
}
