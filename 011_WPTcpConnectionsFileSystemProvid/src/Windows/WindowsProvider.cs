using System;
using System.IO;

namespace WPTcpConnections.FileSystemProviders.Windows {
    /// <summary>
    /// A folder of the phone (the pictures folder, the SD card d:\); hidden items are listed only when
    /// showHidden is set. Items carry the phone's paths (e.g. d:\Music\a.mp3).
    /// </summary>
    public class WindowsProvider : FolderProvider {
        public static new string StorageName = "Phone's Storage";

        string _rootPath;

        public WindowsProvider(string rootPath, Guid guid, bool showHidden) : base(guid) {
            _rootPath = rootPath;
            _showHidden = showHidden;
            _phoneRoot = rootPath.TrimEnd('\\');
            // The SD card is the phone's drive d:.
            Name = _phoneRoot.Length == 2 && char.ToLowerInvariant(_phoneRoot[0]) == 'd' ? "SD Card" : StorageName;
            _localRoot = global::Windows.Storage.StorageFolder.GetFolderFromPathAsync(rootPath).GetAwaiter().GetResult().Path;
        }

        public override AllProviders TypeID { get { return AllProviders.WindowsProvider; } }

        public override BaseFileSystemProvider Clone() {
            return new WindowsProvider(_rootPath, UniqueID, _showHidden);
        }
    }
}
