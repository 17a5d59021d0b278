using BoxClient;
using BoxClient.Classes;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using WPTcpConnections.Utils;

namespace WPTcpConnections.FileSystemProviders
{
    /// <summary>
    /// A Box account. Box names items by id: listed items carry it in NativeID and their folder's id
    /// in NativePath, and the provider keeps the ids from the root ("0") to the current folder.
    /// String arguments are names or paths of names ("Docs\a.txt"), relative to the current folder
    /// or, with a leading separator, to the root.
    /// </summary>
    public class BoxProvider : BaseFileSystemProvider
    {
        public static string StorageName = "Box";
        private string _clientId;
        private string _clientSecret;
        private string _authText;
        private string _account;
        private string _name;
        private BoxAsyncClient _client;
        private string _currentFolder = "";
        private List<string> _folderIds = new List<string> { "0" };
        private List<BoxItem> _currentList;

        public BoxProvider(string clientId, string clientSecret, string authText, string account, Guid guid)
            : base(guid)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _authText = authText;
            this.Account = account;
            _client = new BoxAsyncClient(clientId, clientSecret, false, authText, guid.ToString(), true);
            // Every new token (sign-in or renewal) is written back to "<UniqueID>.cfg", the file
            // StaticDB loads the provider from.
            _client.OnTokenChanged += _client_OnTokenChanged;
        }

        void _client_OnTokenChanged(object sender, EventArgs e)
        {
            SaveToFile(UniqueID.ToString() + ".cfg");
        }

        #region Storage control
        public override void LoadFromStream(Stream stream)
        {
            // The order SaveToStream writes: account, expiry (DateTime.ToBinary), access token,
            // refresh token.
            var reader = new BinaryReader(stream);
            this.Account = reader.ReadString();
            _client.UserToken = new BoxToken();
            _client.UserToken.ExpiresIn = DateTime.FromBinary(reader.ReadInt64());
            _client.UserToken.OauthToken = reader.ReadString();
            _client.UserToken.RefreshToken = reader.ReadString();
        }

        public override void SaveToStream(Stream stream)
        {
            var writer = new BinaryWriter(stream);
            writer.Write(_account);
            writer.Write(_client.UserToken.ExpiresIn.ToBinary());
            writer.Write(_client.UserToken.OauthToken);
            writer.Write(_client.UserToken.RefreshToken);
        }

        public override void SaveToFile(string fileName)
        {
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = storage.OpenFile(fileName, FileMode.Create))
                this.SaveToStream(stream);
        }

        public override void LoadFromFile(string fileName)
        {
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = storage.OpenFile(fileName, FileMode.Open))
                this.LoadFromStream(stream);
        }
        #endregion

        public override string Name
        {
            get { return _name; }
            protected set { _name = string.Format("Box ({0})", value); }
        }

        public override string Account
        {
            get { return _account; }
            set
            {
                _account = value;
                this.Name = _account;
            }
        }

        public override string CurrentFolder
        {
            get { return _currentFolder; }
        }

        string CurrentId
        {
            get { return _folderIds[_folderIds.Count - 1]; }
        }

        FileSystemItem ToItem(BoxItem item, string path, string parentId)
        {
            DateTime time;
            var res = new FileSystemItem(this, item.IsFolder ? FileSystemItemType.fsiFolder : FileSystemItemType.fsiFile, item.name, path,
                DateTime.TryParse(item.created_at, out time) ? time : DateTime.Now);
            res.ChangeTime = DateTime.TryParse(item.modified_at, out time) ? time : res.CreateTime;
            res.FileSize = item.size;
            res.NativeID = item.id;
            res.NativePath = parentId;
            res.NativeObject = item;
            res.IsShared = item.shared_link != null;
            res.SharedLink = item.shared_link != null ? item.shared_link.url : null;
            res.HasThumbnail = !item.IsFolder && new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp" }.Contains(Path.GetExtension(item.name).ToLower());
            res.IsDirectThumbnail = false;
            return res;
        }

        /// <summary>
        /// The ids from the root to the folder a path of names leads to, walked from the current
        /// folder (from the root after a leading separator); null when a name is not there.
        /// </summary>
        List<string> ResolveFolder(string path)
        {
            var ids = new List<string>(_folderIds);
            path = (path ?? "").Replace('/', '\\');
            if (path.StartsWith("\\"))
                ids.RemoveRange(1, ids.Count - 1);
            foreach (var name in path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (name == "..")
                {
                    if (ids.Count > 1)
                        ids.RemoveAt(ids.Count - 1);
                    continue;
                }
                var args = _client.GetFilesAsync(ids[ids.Count - 1]).Result;
                var folder = args.Result == OperationResult.Done ? args.Files.FirstOrDefault(x => x.IsFolder && x.name == name) : null;
                if (folder == null)
                    return null;
                ids.Add(folder.id);
            }
            return ids;
        }

        /// <summary>Splits "A\B\c" into the folder part "A\B" and the name "c".</summary>
        static string SplitName(string path, out string name)
        {
            path = path.Replace('/', '\\');
            int cut = path.LastIndexOf('\\');
            name = path.Substring(cut + 1);
            return cut < 0 ? "" : path.Substring(0, cut + 1);
        }

        /// <summary>The item a path of names leads to (of the given kind when folder is set), or null.</summary>
        BoxItem Find(string path, bool? folder)
        {
            string name;
            var ids = ResolveFolder(SplitName(path, out name));
            if (ids == null)
                return null;
            var args = _client.GetFilesAsync(ids[ids.Count - 1]).Result;
            return args.Result != OperationResult.Done ? null
                : args.Files.FirstOrDefault(x => x.name == name && (folder == null || x.IsFolder == folder));
        }

        #region Directory control
        public override Task<List<FileSystemItem>> GetItems(bool isRefresh)
        {
            return this.GetItems(null, isRefresh);
        }

        /// <summary>
        /// Lists the current folder (folderName null or empty) or the folder a path leads to. A
        /// missing token triggers the sign-in first; if that fails, the list is empty.
        /// </summary>
        public override Task<List<FileSystemItem>> GetItems(string folderName, bool isRefresh)
        {
            return Task.Run<List<FileSystemItem>>(() =>
            {
                var res = new List<FileSystemItem>();
                if (_client.UserToken == null)
                {
                    var loginResult = _client.LoginAsync().Result;
                    if (loginResult.Result != OperationResult.Done)
                        return res;
                }
                var ids = string.IsNullOrEmpty(folderName) ? _folderIds : ResolveFolder(folderName);
                if (ids == null)
                    return res;
                string path = string.IsNullOrEmpty(folderName) ? _currentFolder : folderName.Replace('/', '\\').Trim('\\');
                var args = _client.GetFilesAsync(ids[ids.Count - 1]).Result;
                if (args.Result == OperationResult.Done)
                {
                    foreach (var item in args.Files)
                        res.Add(ToItem(item, path, ids[ids.Count - 1]));
                    _currentList = args.Files;
                }
                if (ids.Count > 1)
                    res.Add(new FileSystemItem(this, FileSystemItemType.fsiFolder, "..", _currentFolder) { CreateTime = DateTime.Now });
                return res;
            });
        }

        /// <summary>
        /// Every file and folder under the folder, depth first, a folder before its contents;
        /// EnumRelativePath is the folder names from the start folder ("A\B\").
        /// </summary>
        public override Task<List<FileSystemItem>> EnumerateAllItems(FileSystemItem folderName, CancellationTokenSource _cancelProcess)
        {
            return Task.Run(() => ScanFolder(folderName.NativeID, folderName.FullPath, folderName.Name, _cancelProcess));
        }

        List<FileSystemItem> ScanFolder(string folderId, string path, string enumFolderName, CancellationTokenSource _cancelProcess)
        {
            var res = new List<FileSystemItem>();
            var args = _client.GetFilesAsync(folderId).Result;
            if (args.Result != OperationResult.Done)
                return res;
            foreach (var item in args.Files)
            {
                if (_cancelProcess.IsCancellationRequested)
                    break;
                var newItem = ToItem(item, path, folderId);
                newItem.EnumRelativePath = enumFolderName + "\\";
                res.Add(newItem);
                if (item.IsFolder)
                    res.AddRange(ScanFolder(item.id, newItem.FullPath, enumFolderName + "\\" + item.name, _cancelProcess));
            }
            return res;
        }

        /// <summary>
        /// Null or a lone separator goes to the root, ".." one level up, a name to a folder of the
        /// last listing; anything else leaves the folder unchanged and gives false.
        /// </summary>
        public override bool ChangeFolder(string toFolder)
        {
            if (toFolder == null || toFolder == "/" || toFolder == "\\")
            {
                _folderIds.RemoveRange(1, _folderIds.Count - 1);
                _currentFolder = "";
                return true;
            }
            if (toFolder == "..")
            {
                if (_folderIds.Count == 1)
                    return false;
                _folderIds.RemoveAt(_folderIds.Count - 1);
                int cut = _currentFolder.LastIndexOf('\\');
                _currentFolder = cut < 0 ? "" : _currentFolder.Substring(0, cut);
                return true;
            }
            var folder = _currentList == null ? null : _currentList.FirstOrDefault(x => x.IsFolder && x.name == toFolder);
            if (folder == null)
                return false;
            _folderIds.Add(folder.id);
            _currentFolder = _currentFolder + (_currentFolder != "" ? "\\" : "") + folder.name;
            return true;
        }

        public override bool DeleteFolder(string folderName)
        {
            var item = Find(folderName, true);
            return item != null && _client.DeleteItemAsync(item.id, true).Result;
        }

        /// <summary>
        /// Makes the folder a path names (its parent folders must exist); inFolder is not used.
        /// </summary>
        public override bool CreateFolder(string createFolder, string inFolder)
        {
            string name;
            var ids = ResolveFolder(SplitName(createFolder, out name));
            return ids != null && _client.CreateFolderAsync(name, ids[ids.Count - 1]).Result != null;
        }

        public override bool IsConnected()
        {
            return _client.UserToken != null;
        }

        public override bool DirectoryExists(string folderName)
        {
            return _currentList != null && _currentList.Any(x => x.name == folderName);
        }

        public override bool FileExists(string fileName)
        {
            return _currentList != null && _currentList.Any(x => x.name == fileName);
        }
        #endregion

        #region File control
        /// <summary>
        /// Uploads to the folder the name's path leads to from the current folder ("A\B\c.txt").
        /// </summary>
        public override Task<bool> UploadFileStream(string fileName, Stream fileStream, long streamLenght, IProgress<int> progressReporter, CancellationTokenSource _cancelProcess)
        {
            return Task.Run(async () =>
            {
                string name;
                var ids = ResolveFolder(SplitName(fileName, out name));
                return ids != null && await _client.UploadStreamAsync(name, ids[ids.Count - 1], fileStream, streamLenght, progressReporter, _cancelProcess) != null;
            });
        }

        public override FileSystemItem GetFile(string fileName)
        {
            var item = Find(fileName, false);
            return item == null ? null : ToItem(item, SplitName(fileName, out fileName).TrimEnd('\\'), null);
        }

        public override FileSystemItem GetFolder(string folderName)
        {
            var item = Find(folderName, true);
            return item == null ? null : ToItem(item, SplitName(folderName, out folderName).TrimEnd('\\'), null);
        }

        public override Stream CreateFile(string fileName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// mode and access are not used; the file is downloaded for reading. Null when that fails.
        /// </summary>
        public override Stream OpenFile(string fileName, FileMode mode, FileAccess access)
        {
            var item = Find(fileName, false);
            if (item == null)
                return null;
            var args = _client.DownloadFileAsync(item.id, false).Result;
            return args.Result == OperationResult.Done ? args.FileStream : null;
        }

        public override Task<Stream> OpenRead(FileSystemItem file)
        {
            return Task.Run<Stream>(async () =>
            {
                var args = await _client.DownloadFileAsync(file.NativeID, false);
                return new ReadOnlyStream(args.Result == OperationResult.Done ? args.FileStream : null, file.FileSize);
            });
        }

        public override Task<Stream> OpenThumbnail(FileSystemItem file)
        {
            return Task.Run<Stream>(async () =>
            {
                var args = await _client.DownloadThumbnailAsync(file.NativeID, false);
                return args.Result == OperationResult.Done ? new ReadOnlyStream(args.FileStream, args.FileSize) : null;
            });
        }

        public override Task<Stream> OpenFullImage(FileSystemItem file)
        {
            return this.OpenRead(file);
        }

        public override bool DeleteFile(string fileName)
        {
            var item = Find(fileName, false);
            return item != null && _client.DeleteItemAsync(item.id, false).Result;
        }

        public override Task<bool> DeleteFileItem(FileSystemItem file)
        {
            return _client.DeleteItemAsync(file.NativeID, file.Type == FileSystemItemType.fsiFolder);
        }
        #endregion

        #region File/Folder management
        /// <summary>True when the current folder is the item or lies below it.</summary>
        public override Task<bool> IsSubfolder(FileSystemItem file)
        {
            return Task.FromResult(_folderIds.Contains(file.NativeID));
        }

        public override Task<bool> IsSameFolder(FileSystemItem file)
        {
            return Task.FromResult(file.NativePath == CurrentId);
        }

        /// <summary>Opens a shared link for anyone who has it and gives its address (null on failure).</summary>
        public override Task<string> ShareItem(FileSystemItem file)
        {
            return Task.Run(async () =>
            {
                var item = await _client.UpdateItemAsync(file.NativeID, file.Type == FileSystemItemType.fsiFolder, "{\"shared_link\":{\"access\":\"open\"}}");
                return item != null && item.shared_link != null ? item.shared_link.url : null;
            });
        }

        public override Task<bool> StopShareItem(FileSystemItem file)
        {
            return Task.Run(async () =>
                await _client.UpdateItemAsync(file.NativeID, file.Type == FileSystemItemType.fsiFolder, "{\"shared_link\":null}") != null);
        }

        /// <summary>The download address; a request to it needs SetAuthHeaders.</summary>
        public override Task<string> GetDirectLink(FileSystemItem file)
        {
            return Task.FromResult(ServiceUrl.Of("https://api.box.com/2.0/files/") + file.NativeID + "/content");
        }

        /// <summary>Renames the item a path names; toName's last name is the new name.</summary>
        public override bool Rename(string fromName, string toName)
        {
            var item = Find(fromName, null);
            SplitName(toName, out toName);
            return item != null && _client.UpdateItemAsync(item.id, item.IsFolder, "{\"name\":" + BoxAsyncClient.JsonString(toName) + "}").Result != null;
        }

        public override bool RenameFile(FileSystemItem file, string toName)
        {
            return _client.UpdateItemAsync(file.NativeID, file.Type == FileSystemItemType.fsiFolder, "{\"name\":" + BoxAsyncClient.JsonString(toName) + "}").Result != null;
        }

        /// <summary>Moves the item into the current folder under toName.</summary>
        public override bool MoveItem(FileSystemItem file, string toName)
        {
            return _client.UpdateItemAsync(file.NativeID, file.Type == FileSystemItemType.fsiFolder,
                "{\"name\":" + BoxAsyncClient.JsonString(toName) + ",\"parent\":{\"id\":" + BoxAsyncClient.JsonString(CurrentId) + "}}").Result != null;
        }

        /// <summary>Copies the item into the folder toName (a path, as for the other providers) under its own name.</summary>
        public override bool CopyItem(FileSystemItem file, string toName)
        {
            var ids = ResolveFolder(toName);
            return ids != null && _client.CopyItemAsync(file.NativeID, file.Type == FileSystemItemType.fsiFolder, ids[ids.Count - 1], null).Result != null;
        }

        public override bool CanCopyItem(FileSystemItem file)
        {
            return true;
        }
        #endregion

        public override void Unlink()
        {
        }

        #region Feature flags
        public override bool CanRename { get { return true; } }
        public override bool CanCreateFolders { get { return true; } }
        public override bool CanDeleteFolders { get { return true; } }
        public override bool CanCreateFiles { get { return false; } }
        public override bool CanDeleteFiles { get { return true; } }
        public override bool CanUploadFiles { get { return true; } }
        public override bool CanReadFiles { get { return true; } }
        public override bool CanMove { get { return true; } }
        public override bool CanCopy { get { return true; } }
        public override bool CanShare { get { return true; } }
        public override bool CanDeleteSharedLink { get { return true; } }
        public override bool CanGetDirectLink { get { return true; } }

        public override bool IsRootFolder
        {
            get { return _folderIds.Count == 1; }
        }

        public override FileSystemStorageTypes StorageType
        {
            get { return FileSystemStorageTypes.fstNetwork; }
        }
        #endregion

        /// <summary>A provider of the same account at the root, with the same token.</summary>
        public override BaseFileSystemProvider Clone()
        {
            var clone = new BoxProvider(_clientId, _clientSecret, _authText, this.Account, this.UniqueID);
            clone._client.UserToken = _client.UserToken;
            return clone;
        }

        public override void CancelOperation()
        {
            _client.CancelProcess();
        }

        public override AllProviders TypeID
        {
            get { return AllProviders.Box; }
        }

        public override void SetAuthHeaders(HttpWebRequest request)
        {
            _client.AddAuthHeaders(request);
        }

        public override bool UpdateFileAttributes(FileSystemItem file)
        {
            return false;
        }
    }
}
