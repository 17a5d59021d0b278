using System;
using System.IO;

namespace WPTcpConnections.FileSystemProviders.IsoStorage {
    /// <summary>
    /// The app's isolated store: its folder rootFolder (e.g. "ftp") is the root, and the provider starts in
    /// currentFolder (e.g. "\"). Items carry their path inside the store (e.g. "ftp\Movies\a.mp4").
    /// </summary>
    public class IsoStorageProvider : FolderProvider {
        public static new string StorageName = "Local Storage";

        string _rootFolder;
        string _startFolder;

        public IsoStorageProvider(string rootFolder, string currentFolder, Guid guid) : base(guid) {
            _rootFolder = rootFolder;
            _startFolder = currentFolder;
            Name = StorageName;
            _phoneRoot = rootFolder.Replace('/', '\\');
            _localRoot = Path.Combine(global::Windows.Storage.ApplicationData.Current.LocalFolder.Path, rootFolder.Replace('\\', '/'));
            Directory.CreateDirectory(_localRoot);
            ChangeFolder(currentFolder);
        }

        public override AllProviders TypeID { get { return AllProviders.IsoStorage; } }

        public override BaseFileSystemProvider Clone() {
            return new IsoStorageProvider(_rootFolder, _startFolder, UniqueID);
        }
    }
}
