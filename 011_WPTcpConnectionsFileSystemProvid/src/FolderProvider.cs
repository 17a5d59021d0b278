/*
 * Implements the file-system provider over a directory of the device. Every caller's path passes
 * through Relative, which normalizes separators, strips the phone root, resolves "." and "..", and
 * anchors the path at the root or at the current folder. Local then joins the result to
 * _localRoot. Listing, reading, writing, renaming and deleting use the System.IO file and
 * directory calls on that local path. The only state kept between calls is the current folder,
 * which ChangeFolder sets and the save and load methods persist together with UniqueID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace WPTcpConnections.FileSystemProviders {
    /// <summary>
    /// The work shared by the providers over a folder of the phone (IsoStorageProvider, WindowsProvider).
    /// Paths take '\' or '/'; one that starts with a separator or with the phone root is taken from the
    /// provider's root, any other from CurrentFolder. CurrentFolder is relative to the root ("" at the root,
    /// "a\b" below it). Items carry phone paths: the phone root plus their folder.
    /// </summary>
    public abstract class FolderProvider : BaseFileSystemProvider {
        protected string _localRoot; // the folder of this machine
        protected string _phoneRoot; // item paths start with it (e.g. c:\Data\Users\Public\Pictures); null: "/" and "\folder"
        /// <summary>
        /// List leaves out items with the Hidden attribute only when this is false.
        /// </summary>
        protected bool _showHidden = true;
        /// <summary>
        /// Relative to the root and '\'-separated, with no leading or trailing separator; changed
        /// only by ChangeFolder and LoadFromStream.
        /// </summary>
        string _currentFolder = "";
        string _name;

        protected FolderProvider(Guid guid) : base(guid) { }

        public override string Name { get { return _name; } protected set { _name = value; } }
        public override string Account { get; set; }
        public override string CurrentFolder { get { return _currentFolder; } }

        /// <summary>
        /// The path relative to the root, with "." and ".." resolved (never above the root).
        /// </summary>
        protected string Relative(string path) {
            // A null path means the current folder.
            if (path == null)
                return _currentFolder;
            path = path.Replace('/', '\\');
            // A path under the phone root becomes one that starts with a separator, so the split
            // below takes it from the root; the appended '\' keeps a sibling such as "C:\rx" from
            // matching root "C:\r".
            if (_phoneRoot != null && (path + "\\").StartsWith(_phoneRoot + "\\", StringComparison.OrdinalIgnoreCase))
                path = "\\" + path.Substring(_phoneRoot.Length);
            var parts = new List<string>();
            // A relative path starts from the current folder's parts; an anchored one starts from
            // an empty list.
            if (!path.StartsWith("\\") && _currentFolder != "")
                parts.AddRange(_currentFolder.Split('\\'));
            foreach (var part in path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)) {
                // ".." at the root is dropped: with current folder "a\b", the path "..\..\..\c"
                // resolves to "c".
                if (part == "..") {
                    if (parts.Count > 0)
                        parts.RemoveAt(parts.Count - 1);
                } else if (part != ".")
                    parts.Add(part);
            }
            return string.Join("\\", parts);
        }

        protected string Local(string path) {
            var rel = Relative(path);
            // The root maps to _localRoot itself; otherwise the parts are joined with '/' under
            // it, so "a\b" becomes _localRoot/a/b.
            return rel == "" ? _localRoot : System.IO.Path.Combine(_localRoot, rel.Replace('\\', '/'));
        }

        FileSystemItem Item(string folder, FileSystemInfo info) {
            // folder is relative to the root, as produced by Relative; the result is the phone
            // root plus "\folder", or, with no phone root, "\folder" or "/" for the root itself.
            string path = _phoneRoot != null ? _phoneRoot + (folder != "" ? "\\" + folder : "") : (folder != "" ? "\\" + folder : "/");
            var file = info as FileInfo;
            // Anything that is not a FileInfo counts as a folder, and folders get size 0.
            var item = new FileSystemItem(this, file != null ? FileSystemItemType.fsiFile : FileSystemItemType.fsiFolder, info.Name, path, info.CreationTime);
            item.ChangeTime = info.LastWriteTime;
            item.FileSize = file != null ? file.Length : 0;
            // OSFullPath keeps the real local path.
            item.OSFullPath = info.FullName;
            return item;
        }

        /// <summary>
        /// Lists one folder, given relative to the root, optionally descending depth first, with
        /// each subfolder's contents right after it. For recursive listings EnumRelativePath is the
        /// folder below relativeTo plus '\': with relativeTo "a", items in "a\b\c" get "b\c\".
        /// Cancellation is checked per item and throws.
        /// </summary>
        List<FileSystemItem> List(string folder, string relativeTo, bool recursive, CancellationToken cancel) {
            var res = new List<FileSystemItem>();
            // The leading separator anchors at the root, so folder is never resolved against the
            // current folder.
            foreach (var info in new DirectoryInfo(Local("\\" + folder)).EnumerateFileSystemInfos()) {
                cancel.ThrowIfCancellationRequested();
                if (!_showHidden && (info.Attributes & FileAttributes.Hidden) != 0)
                    continue;
                var item = Item(folder, info);
                if (recursive)
                    item.EnumRelativePath = folder.Substring(relativeTo.Length).TrimStart('\\') + "\\";
                res.Add(item);
                if (recursive && item.Type == FileSystemItemType.fsiFolder)
                    res.AddRange(List(Relative("\\" + folder + "\\" + info.Name), relativeTo, true, cancel));
            }
            return res;
        }

        public override Task<List<FileSystemItem>> GetItems(bool isRefresh) {
            return GetItems(null, isRefresh);
        }

        public override Task<List<FileSystemItem>> GetItems(string folderName, bool isRefresh) {
            // A null folderName lists the current folder; the listing runs on the thread pool.
            return Task.Run(() => List(Relative(folderName), "", false, CancellationToken.None));
        }

        public override Task<List<FileSystemItem>> EnumerateAllItems(FileSystemItem folderName, CancellationTokenSource _cancelProcess) {
            // Rooted at the item's parent, so EnumRelativePath starts with the item's own name:
            // for "a\b" relativeTo is "a", for a top-level "b" it is "", and in both cases items
            // inside get "b\".
            var folder = Relative(folderName.FullPath);
            return Task.Run(() => List(folder, folder.Substring(0, Math.Max(0, folder.LastIndexOf('\\'))), true, _cancelProcess != null ? _cancelProcess.Token : CancellationToken.None));
        }

        public override bool ChangeFolder(string toFolder) {
            var rel = Relative(toFolder);
            // The current folder changes only when the directory exists; a failed change leaves it
            // as it was.
            if (!Directory.Exists(Local("\\" + rel)))
                return false;
            _currentFolder = rel;
            return true;
        }

        public override bool DeleteFolder(string folderName) {
            var path = Local(folderName);
            // The root is never deleted; any other folder is deleted with everything in it.
            if (Relative(folderName) == "" || !Directory.Exists(path))
                return false;
            Directory.Delete(path, true);
            return true;
        }

        public override bool CreateFolder(string createFolder, string inFolder) {
            // With inFolder null or empty, createFolder is resolved alone (against the current
            // folder unless anchored); an existing file or folder of that name gives false.
            var path = Local(String.IsNullOrEmpty(inFolder) ? createFolder : inFolder + "\\" + createFolder);
            if (Directory.Exists(path) || File.Exists(path))
                return false;
            Directory.CreateDirectory(path);
            return true;
        }

        public override bool IsConnected() { return true; }

        public override bool DirectoryExists(string folderName) { return Directory.Exists(Local(folderName)); }
        public override bool FileExists(string fileName) { return File.Exists(Local(fileName)); }

        /// <summary>
        /// Copies the stream to the end into the file (replaced if it exists); progress in percent when
        /// the length is known.
        /// </summary>
        public override Task<bool> UploadFileStream(string fileName, Stream fileStream, long streamLenght, IProgress<int> progressReporter, CancellationTokenSource _cancelProcess) {
            // The path is resolved before the task starts, so a later ChangeFolder cannot redirect
            // the upload.
            var path = Local(fileName);
            return Task.Run(async () => {
                try {
                    using (var file = File.Create(path)) {
                        var buffer = new byte[65536];
                        int read;
                        // Reads until the source ends; cancellation throws inside the loop and,
                        // like any other error, yields false. Progress example: 655360 of 1310720
                        // bytes written reports 50.
                        while ((read = await fileStream.ReadAsync(buffer, 0, buffer.Length, _cancelProcess != null ? _cancelProcess.Token : CancellationToken.None)) > 0) {
                            file.Write(buffer, 0, read);
                            if (progressReporter != null && streamLenght > 0)
                                progressReporter.Report((int)(file.Length * 100 / streamLenght));
                        }
                    }
                    return true;
                } catch {
                    return false;
                }
            });
        }

        public override FileSystemItem GetFile(string fileName) {
            var info = new FileInfo(Local(fileName));
            // Built with the parent of the requested path, so the item's Path is its folder; a
            // missing file gives null.
            return info.Exists ? Item(ParentOf(fileName), info) : null;
        }

        public override FileSystemItem GetFolder(string folderName) {
            var info = new DirectoryInfo(Local(folderName));
            return info.Exists ? Item(ParentOf(folderName), info) : null;
        }

        /// <summary>
        /// "a\b\c" gives "a\b"; a top-level name gives "".
        /// </summary>
        string ParentOf(string path) {
            var rel = Relative(path);
            var i = rel.LastIndexOf('\\');
            return i < 0 ? "" : rel.Substring(0, i);
        }

        public override Stream CreateFile(string fileName) { return File.Create(Local(fileName)); }
        /// <summary>
        /// mode and access go straight to FileStream, and the caller disposes the stream.
        /// </summary>
        public override Stream OpenFile(string fileName, FileMode mode, FileAccess access) { return new FileStream(Local(fileName), mode, access); }

        public override Task<Stream> OpenRead(FileSystemItem file) {
            return Task.Run(() => (Stream)File.OpenRead(Local(file.FullPath)));
        }

        /// <summary>
        /// No thumbnail or scaled image is made; both return the whole file.
        /// </summary>
        public override Task<Stream> OpenThumbnail(FileSystemItem file) { return OpenRead(file); }
        public override Task<Stream> OpenFullImage(FileSystemItem file) { return OpenRead(file); }

        public override bool DeleteFile(string fileName) {
            var path = Local(fileName);
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }

        public override Task<bool> DeleteFileItem(FileSystemItem file) {
            return Task.Run(() => file.Type == FileSystemItemType.fsiFolder ? DeleteFolder(file.FullPath) : DeleteFile(file.FullPath));
        }

        /// <summary>
        /// True when the current folder is the item or lies inside it.
        /// </summary>
        public override Task<bool> IsSubfolder(FileSystemItem file) {
            var rel = Relative(file.FullPath);
            // With current folder "a\b", the items "a" and "a\b" give true and "ab" gives false
            // because of the appended '\'; the root item always gives true.
            return Task.FromResult(rel == "" || _currentFolder == rel || _currentFolder.StartsWith(rel + "\\"));
        }

        public override Task<bool> IsSameFolder(FileSystemItem file) {
            // Compares the folder that contains the item, not the item itself.
            return Task.FromResult(Relative(file.Path) == _currentFolder);
        }

        /// <summary>
        /// Sharing and direct links throw, matching CanShare, CanDeleteSharedLink and
        /// CanGetDirectLink being false.
        /// </summary>
        public override Task<string> ShareItem(FileSystemItem file) { throw new NotSupportedException(); }
        public override Task<string> GetDirectLink(FileSystemItem file) { throw new NotSupportedException(); }
        public override Task<bool> StopShareItem(FileSystemItem file) { throw new NotSupportedException(); }

        /// <summary>
        /// Both names are paths; an existing target is not replaced.
        /// </summary>
        public override bool Rename(string fromName, string toName) {
            string from = Local(fromName), to = Local(toName);
            // Never overwrites an existing target and never moves the root.
            if (File.Exists(to) || Directory.Exists(to) || Relative(fromName) == "")
                return false;
            if (Directory.Exists(from))
                Directory.Move(from, to);
            else if (File.Exists(from))
                File.Move(from, to);
            else
                return false;
            return true;
        }

        /// <summary>
        /// The new name stays in the item's own folder.
        /// </summary>
        public override bool RenameFile(FileSystemItem file, string toName) { return Rename(file.FullPath, file.Path + "\\" + toName); }

        /// <summary>
        /// Moves the item into the current folder as toName (MoveItemAction passes the item's own name).
        /// </summary>
        public override bool MoveItem(FileSystemItem file, string toName) { return Rename(file.FullPath, toName); }

        public override bool CopyItem(FileSystemItem file, string toName) {
            // toName is the target folder here, and the copy keeps the file's name; folders and
            // existing targets give false.
            var to = Local(toName + "\\" + file.Name);
            if (file.Type != FileSystemItemType.fsiFile || File.Exists(to))
                return false;
            File.Copy(Local(file.FullPath), to);
            return true;
        }

        public override bool CanCopyItem(FileSystemItem file) { return file.Type == FileSystemItemType.fsiFile; }

        public override void Unlink() { }

        public override bool CanRename { get { return true; } }
        public override bool CanCreateFolders { get { return true; } }
        public override bool CanDeleteFolders { get { return true; } }
        public override bool CanCreateFiles { get { return true; } }
        public override bool CanDeleteFiles { get { return true; } }
        public override bool CanUploadFiles { get { return true; } }
        public override bool CanReadFiles { get { return true; } }
        public override bool CanMove { get { return true; } }
        public override bool CanCopy { get { return true; } }
        public override bool CanShare { get { return false; } }
        public override bool CanDeleteSharedLink { get { return false; } }
        public override bool CanGetDirectLink { get { return false; } }
        public override bool IsRootFolder { get { return _currentFolder == ""; } }

        public override FileSystemStorageTypes StorageType { get { return FileSystemStorageTypes.fstPhysical; } }

        public override void CancelOperation() { }

        public override void SetAuthHeaders(HttpWebRequest request) { }

        public override bool UpdateFileAttributes(FileSystemItem file) { return false; }

        /// <summary>
        /// Layout: UniqueID, CurrentFolder.
        /// </summary>
        public override void SaveToStream(Stream stream) {
            // BinaryWriter prefixes each string with its length; it is not disposed, so the
            // caller's stream stays open.
            var bw = new BinaryWriter(stream);
            bw.Write(UniqueID.ToString());
            bw.Write(_currentFolder);
            bw.Flush();
        }

        public override void LoadFromStream(Stream stream) {
            var br = new BinaryReader(stream);
            // Reads the fields in the order SaveToStream wrote them; a malformed GUID throws.
            UniqueID = Guid.Parse(br.ReadString());
            _currentFolder = br.ReadString();
        }

        public override void SaveToFile(string fileName) {
            // Replaces any earlier file of the same name in the app's isolated storage.
            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            using (var saveStream = isoStore.OpenFile(fileName, FileMode.Create))
                SaveToStream(saveStream);
        }

        public override void LoadFromFile(string fileName) {
            // FileMode.Open makes a missing file throw rather than create one.
            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            using (var loadStream = isoStore.OpenFile(fileName, FileMode.Open))
                LoadFromStream(loadStream);
        }
    }
}
