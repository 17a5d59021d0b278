/*
 * Adapts a remote storage account, reached through CopyAsyncClient, to the BaseFileSystemProvider
 * interface. The provider keeps a current folder in backslash form. NormalizeFilename resolves
 * relative names against that folder and turns them into the forward-slash paths the client takes.
 * GetItems lists a folder and caches the raw listing in _currentList. ChangeFolder,
 * DirectoryExists and FileExists read only that cache, so a listing has to come before them. The
 * account name and the OAuth token pair persist through SaveToStream and LoadFromStream,
 * optionally wrapped in a file in isolated storage.
 */
using CopyClient;
using CopyClient.Classes;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using WPTcpConnections.Utils;

namespace WPTcpConnections.FileSystemProviders.CopyProvider
{
    /// <summary>
    /// Most operations block on the client's tasks through .Result, so the synchronous members wait
    /// for the network call to finish.
    /// </summary>
    public class CopyFileProvider : BaseFileSystemProvider
    {
        /// <summary>
        /// Public static and writable, so any code can change it and the change affects every
        /// instance.
        /// </summary>
        public static string StorageName = "CopyCom";
        private string _account;
        private string _name;

        /// <summary>
        /// Creates instance of the file system provider
        /// </summary>
        public CopyFileProvider(string appId, string appPass, string authText, string account, Guid guid)
            : base(guid)
        {
            // Setting Account also sets Name through the Account setter. The root folder is the
            // empty string, which is what IsRootFolder and NormalizeFilename treat as root.
            _authText = authText;
            this.Account = account;
            this._appId = appId;
            this._appPass = appPass;
            _client = new CopyAsyncClient(appId, appPass, false, authText, guid.ToString(), true);
            _currentFolder = "";
        }

        /// <summary>
        /// Reads the three strings in the same order SaveToStream writes them: account, token, then
        /// secret. It replaces any token the client already had, so IsConnected turns true after a
        /// successful load.
        /// </summary>
        public override void LoadFromStream(System.IO.Stream stream)
        {
            var binReader = new BinaryReader(stream);
            this.Account = binReader.ReadString();
            _client.UserToken = new CopyToken();
            _client.UserToken.OauthToken = binReader.ReadString();
            _client.UserToken.OauthTokenSecret = binReader.ReadString();
        }

        /// <summary>
        /// BinaryWriter writes each string with a length prefix, which is what lets LoadFromStream
        /// read them back. The writer is not disposed, so the caller's stream stays open. A null
        /// UserToken here throws before the token is written.
        /// </summary>
        public override void SaveToStream(System.IO.Stream stream)
        {
            var binWriter = new BinaryWriter(stream);
            binWriter.Write(_account);
            binWriter.Write(_client.UserToken.OauthToken);
            binWriter.Write(_client.UserToken.OauthTokenSecret);
        }

        /// <summary>
        /// FileMode.Create truncates any existing file of that name in the application's isolated
        /// store before the state is written.
        /// </summary>
        public override void SaveToFile(string fileName)
        {
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (var stream = storage.OpenFile(fileName, FileMode.Create))
                {
                    this.SaveToStream(stream);
                }
            }
        }

        /// <summary>
        /// Opens an existing file in the application's isolated store and restores the account and
        /// token from it.
        /// </summary>
        public override void LoadFromFile(string fileName)
        {
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (var stream = storage.OpenFile(fileName, FileMode.Open))
                {
                    this.LoadFromStream(stream);
                }
            }
        }


        private string _appId;
        private string _appPass;
        private string _authText;

        public override string Name
        {
            get { return _name; }
            // The setter does not store the value as given: it wraps the account text in the
            // service label, so the Name getter returns the formatted string.
            protected set { _name = string.Format("Copy.com ({0})", value); }
        }

        public override string Account
        {
            get
            {
                return _account;
            }
            // The Account setter is the only place that feeds Name in the shown code, so the
            // display name follows every account change.
            set
            {
                _account = value;
                this.Name = _account;

            }
        }

        private CopyAsyncClient _client;
        private string _currentFolder;
        /// <summary>
        /// Holds the raw entries of the most recent successful GetItems listing. It stays null
        /// until one succeeds.
        /// </summary>
        private List<CopyItem> _currentList;

        public override string CurrentFolder
        {
            get { return _currentFolder; }
        }

        public override Task<List<FileSystemItem>> GetItems(bool isRefresh)
        {
            return this.GetItems(null, isRefresh);
        }

        /// <summary>
        /// Resolves a name against the current folder. Examples with _currentFolder "Photos\2014":
        /// "a.jpg" gives "Photos/2014/a.jpg". "" gives "Photos/2014". "/Docs/x" is already rooted,
        /// so it keeps its own path and becomes "Docs/x". "/" or "\" gives "", the root.
        /// </summary>
        private string NormalizeFilename(String pathToNorm)
        {
            // Both sides are brought to backslashes first, so callers may pass either separator
            // style.
            var result = pathToNorm.Replace("/", "\\");
            String currentFolder = _currentFolder.Replace("/", "\\");

            if (currentFolder.StartsWith("\\"))
            {
                currentFolder = currentFolder.Remove(0, 1);
            }
            if (result == "\\")
            {
                return "";
            }

            // A rooted result is left as it is here. Its leading separators are removed by the
            // loop below.
            if (result.StartsWith("\\") || (_currentFolder == "\\" && _currentFolder == result))
            {

            }
            else if (result == "")
            {
                result = currentFolder;
            }
            else
            {
                // Path.Combine joins with the platform separator, which is a backslash here, so
                // the final Replace is still needed.
                result = System.IO.Path.Combine(currentFolder, result);
            }
            while (result.StartsWith("\\"))
            {
                result = result.Remove(0, 1);
            }
            // The result never starts with a separator and always uses forward slashes, the form
            // the client calls take.
            return result.Replace("\\", "/");
        }

        /// <summary>
        /// Logs in lazily the first time. If that login fails, the method returns an empty list
        /// without a ".." entry.
        /// </summary>
        public override Task<List<FileSystemItem>> GetItems(String folderName, bool isRefresh)
        {
            return Task.Run<List<FileSystemItem>>(() =>
            {
                var res = new List<FileSystemItem>();
                if (_client.UserToken == null)
                {
                    var loginResult = this._client.LoginAsync().Result;
                    if (loginResult.Result != OperationResult.Done)
                    {
                        return res;
                    }
                }

                // A null folder name becomes "", which NormalizeFilename resolves to the current
                // folder.
                String pathname = folderName != null ? folderName : "";

                pathname = this.NormalizeFilename(pathname);
                GetFilesArgs args = this._client.GetFilesAsync(pathname, isRefresh).Result;
                if (args.Result == OperationResult.Done)
                {
                    foreach (var item in args.Files)
                    {
                        var newItem = new FileSystemItem(
                            this,
                            item.type == "dir" ? FileSystemItemType.fsiFolder : FileSystemItemType.fsiFile,
                            item.name,
                            pathname,
                            DateTime.Now
                        );
                        newItem.FileSize = item.size;
                        newItem.ChangeTime = DateTime.Now;
                        // The item's path comes from the parent of the server path rather than
                        // from the requested folder.
                        newItem.Path = (System.IO.Path.GetDirectoryName(item.path)).Replace("\\", "/");
                        newItem.HasThumbnail = item.thumb != null;
                        newItem.IsDirectThumbnail = false;
                        res.Add(newItem);
                    }
                    // Refreshed only on success. After a failed listing, ChangeFolder and the
                    // exists checks still see the previous folder's entries.
                    this._currentList = new List<CopyItem>(args.Files);
                }
                // The parent entry is added whenever the resolved path is not the root. It carries
                // _currentFolder as its path, even when folderName pointed somewhere else.
                if (pathname != "")
                    res.Add(new FileSystemItem(this, FileSystemItemType.fsiFolder, "..", _currentFolder) { CreateTime = DateTime.Now });
                return res;
            });
        }

        /// <summary>
        /// Walks the folder depth-first: each subfolder entry is added before its contents, which
        /// scanFolder lists recursively. If cancellation is requested, or any exception occurs, the
        /// method still completes with whatever was gathered so far.
        /// </summary>
        public override Task<List<FileSystemItem>> EnumerateAllItems(FileSystemItem folderName, CancellationTokenSource _cancelProcess)
        {
            var taskCompl = new TaskCompletionSource<List<FileSystemItem>>();
            var _res = new List<FileSystemItem>();

            // The async lambda becomes an async void action, so t counts as finished at its first
            // await. The real completion is signalled through taskCompl instead.
            var t = new Task(async () =>
            {
                try
                {
                    GetFilesArgs args = await this._client.GetFilesAsync(folderName.FullPath.Replace("\\", "/"), true);
                    if (args.Result == OperationResult.Done)
                    {
                        foreach (var item in args.Files)
                        {
                            if (_cancelProcess.IsCancellationRequested)
                                break;
                            if (item.type != "dir")
                            {
                                var newItem = new FileSystemItem(this, FileSystemItemType.fsiFile, item.name, System.IO.Path.GetDirectoryName(item.path));
                                newItem.CreateTime = DateTime.Now;
                                newItem.FileSize = item.size;
                                // The relative path starts with the enumerated folder's name. For
                                // "Photos" holding "2014/a.jpg": the "2014" entry gets "Photos\",
                                // and a.jpg gets "Photos\2014\" from scanFolder.
                                newItem.EnumRelativePath = folderName.Name + "\\";
                                _res.Add(newItem);
                            }
                            else
                            {
                                var newItem = new FileSystemItem(this, FileSystemItemType.fsiFolder, item.name, System.IO.Path.GetDirectoryName(item.path));
                                newItem.CreateTime = DateTime.Now;
                                newItem.FileSize = item.size;
                                newItem.EnumRelativePath = folderName.Name + "\\";
                                _res.Add(newItem);
                                _res.AddRange(scanFolder(newItem.FullPath, _cancelProcess, folderName.Name + "\\" + newItem.Name));
                            }
                        }
                    }

                }
                catch
                {

                }
                // Reached after both normal completion and a caught exception, so callers always
                // get a result.
                taskCompl.SetResult(_res);
            }, _cancelProcess.Token);

            t.Start();
            return taskCompl.Task;
        }

        /// <summary>
        /// Synchronous counterpart of the enumeration loop, called recursively for each subfolder.
        /// enumFolderName grows by one name per level to build EnumRelativePath.
        /// </summary>
        private List<FileSystemItem> scanFolder(String folderName, CancellationTokenSource _cancelProcess, String enumFolderName)
        {
            var res = new List<FileSystemItem>();
            try
            {
                GetFilesArgs args = this._client.GetFilesAsync(folderName.Replace("\\", "/"), true).Result;
                if (args.Result == OperationResult.Done)
                {
                    foreach (var item in args.Files)
                    {
                        if (_cancelProcess.IsCancellationRequested)
                            break;
                        if (item.type != "dir")
                        {
                            var newItem = new FileSystemItem(this, FileSystemItemType.fsiFile, item.name, System.IO.Path.GetDirectoryName(item.path));
                            newItem.CreateTime = DateTime.Now;
                            newItem.FileSize = item.size;
                            newItem.EnumRelativePath = enumFolderName + "\\";
                            res.Add(newItem);
                        }
                        else
                        {
                            var newItem = new FileSystemItem(this, FileSystemItemType.fsiFolder, item.name, System.IO.Path.GetDirectoryName(item.path));
                            newItem.CreateTime = DateTime.Now;
                            newItem.FileSize = item.size;
                            newItem.EnumRelativePath = enumFolderName + "\\";
                            res.Add(newItem);
                            res.AddRange(scanFolder(newItem.FullPath, _cancelProcess, enumFolderName + "\\" + newItem.Name));
                        }
                    }
                }
            }
            catch
            {

            }
            return res;
        }

        /// <summary>
        /// Needs a prior GetItems for any name other than "..", "/", "\" or null, because it reads
        /// _currentList. On success it only updates _currentFolder. Listing the new folder is left
        /// to the caller.
        /// </summary>
        public override bool ChangeFolder(string toFolder)
        {
            if (toFolder == null || toFolder == "/" || toFolder == "\\")
            {
                this._currentFolder = "";
                return true;
            }
            String foundFolder = null;

            if (toFolder == "..")
            {
                // "Photos\2014" becomes "Photos/2014", whose directory name is "Photos". The
                // null-conditional keeps foundFolder null when GetDirectoryName returns null.
                foundFolder = System.IO.Path.GetDirectoryName(_currentFolder.Replace("\\", "/"))?.Replace("/", "\\");
            }
            else
            {
                // Matches by name only against the last listing, taking the first entry with that
                // name.
                var folder = this._currentList.Where(x => x.name == toFolder).FirstOrDefault();
                if (folder != null)
                {
                    // Example: _currentFolder "Photos" and toFolder "2014" give "Photos\2014".
                    // From the root, the name alone is used, with no leading separator.
                    foundFolder = _currentFolder + (_currentFolder != "" ? "\\" : "") + folder.name;
                }
            }

            if (foundFolder != null)
            {
                this._currentFolder = foundFolder;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same client delete call as DeleteFile. Any exception is caught and the method
        /// reports false.
        /// </summary>
        public override bool DeleteFolder(string folderName)
        {
            bool res = false;
            try
            {
                String path = NormalizeFilename(folderName);
                res = _client.DeleteFileAsyn(path.Replace("\\", "/")).Result;
            }
            catch
            {

            }
            return res;
        }

        public override bool CreateFolder(string createFolder, string inFolder)
        {
            bool res = false;
            try
            {
                // The folder is created under CurrentFolder; inFolder is not read. Success means
                // the client returned a non-null result.
                res = _client.CreateFolder(createFolder, this.CurrentFolder.Replace("\\", "/")).Result != null;
            }
            catch
            {

            }
            return res;
        }

        /// <summary>
        /// Looks the item up in a listing of its parent folder; null when it is not there.
        /// </summary>
        FileSystemItem GetItem(string name, bool folder)
        {
            // Example with current folder "Photos" and name "a.jpg": path "Photos/a.jpg", cut 6,
            // parent "Photos", leaf "a.jpg". For a root item "x", cut is -1, so the parent is ""
            // and the leaf is the whole path.
            String path = NormalizeFilename(name);
            int cut = path.LastIndexOf('/');
            String parent = cut < 0 ? "" : path.Substring(0, cut);
            GetFilesArgs args = _client.GetFilesAsync(parent, true).Result;
            if (args.Result != OperationResult.Done)
                return null;
            // The entry's kind must match the request, so GetFile does not return a folder of the
            // same name, and GetFolder does not return a file.
            var item = args.Files.Where(x => x.name == path.Substring(cut + 1) && (x.type == "dir") == folder).FirstOrDefault();
            if (item == null)
                return null;
            var res = new FileSystemItem(this, folder ? FileSystemItemType.fsiFolder : FileSystemItemType.fsiFile, item.name, "/" + parent);
            res.FileSize = item.size;
            res.HasThumbnail = item.thumb != null;
            return res;
        }

        public override FileSystemItem GetFile(string fileName)
        {
            return GetItem(fileName, false);
        }

        public override FileSystemItem GetFolder(string folderName)
        {
            return GetItem(folderName, true);
        }

        public override Stream CreateFile(string fileName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Only checks that a token is present. It does not contact the server.
        /// </summary>
        public override bool IsConnected()
        {
            return _client.UserToken != null;
        }

        /// <summary>
        /// Answers from the cached listing by name alone, without checking whether the entry is a
        /// folder. It is false before any successful listing.
        /// </summary>
        public override bool DirectoryExists(string folderName)
        {
            return this._currentList != null && this._currentList.Where(x => x.name == folderName).Count() > 0;
        }

        public override bool FileExists(string fileName)
        {
            return this._currentList != null && this._currentList.Where(x => x.name == fileName).Count() > 0;
        }

        /// <summary>
        /// Always uploads into the current folder, under the given file name.
        /// </summary>
        public override Task<bool> UploadFileStream(string fileName, System.IO.Stream fileStream, long streamLenght, IProgress<int> progressReporter, CancellationTokenSource _cancelProcess)
        {
            return Task.Run<bool>(async () =>
            {
                return await this._client.UploadFileAsync(
                    this.CurrentFolder.Replace("\\", "/"),
                    fileName,
                    fileStream,
                    streamLenght,
                    progressReporter,
                    _cancelProcess
                    );
            });
        }

        /// <summary>
        /// Ignores mode and access, because it always downloads. It returns the downloaded stream
        /// on success and null otherwise.
        /// </summary>
        public override Stream OpenFile(string fileName, FileMode mode, FileAccess access)
        {
            String path = NormalizeFilename(fileName);
            DownloadFileArgs args = _client.DownloadFileAsync(path.Replace("\\", "/"), false).Result;
            if (args.Result == OperationResult.Done)
            {
                return args.FileStream;
            }
            return null;
        }

        public override Task<System.IO.Stream> OpenRead(FileSystemItem file)
        {
            return Task.Run<Stream>(() =>
            {
                // Wraps the download with the size known from the listing, so the reported length
                // comes from FileSystemItem rather than from the network stream.
                return new ReadOnlyStream(this.OpenFile(file.FullPath, FileMode.Open, FileAccess.Read), file.FileSize);
            });
        }

        public override Task<Stream> OpenThumbnail(FileSystemItem file)
        {
            return Task.Run<Stream>(async () =>
            {
                DownloadFileArgs args = await _client.DownloadThumbAsync(file.FullPath.Replace("\\", "/"), false);
                if (args.Result == OperationResult.Done)
                {
                    return new ReadOnlyStream(args.FileStream, args.FileSize);
                }
                return null;
            });
        }

        public override Task<Stream> OpenFullImage(FileSystemItem file)
        {
            // Full images are served by the same download as ordinary reads.
            return this.OpenRead(file);
        }

        public override bool DeleteFile(string fileName)
        {
            bool res = false;
            try
            {
                String path = NormalizeFilename(fileName);
                res = _client.DeleteFileAsyn(path.Replace("\\", "/")).Result;
            }
            catch
            {

            }
            return res;
        }

        public override Task<bool> DeleteFileItem(FileSystemItem file)
        {
            return Task.Run<bool>(() =>
            {
                bool res = false;
                try
                {
                    // Unlike DeleteFile, the full path is used without resolving it against the
                    // current folder.
                    res = _client.DeleteFileAsyn(file.FullPath.Replace("\\", "/")).Result;
                }
                catch
                {

                }
                return res;
            });
        }

        /// <summary>
        /// Builds a rooted backslash form of the current folder and tests whether it begins with
        /// the item's full path. Example: current "Photos/2014" becomes "\Photos\2014", which
        /// starts with "\Photos", so the result is true. The current folder itself also counts.
        /// </summary>
        public override Task<bool> IsSubfolder(FileSystemItem file)
        {
            return Task.Run(() =>
            {
                String currentFolder = NormalizeFilename("");
                currentFolder = "\\" + currentFolder.Replace("/", "\\");

                return currentFolder.StartsWith("\\" + file.FullPath.Replace("/", "\\").TrimStart('\\'));
            });
        }

        /// <summary>
        /// Compares against the item's parent path, so the result is true when the item lives
        /// directly in the current folder.
        /// </summary>
        public override Task<bool> IsSameFolder(FileSystemItem file)
        {
            return Task.Run(() =>
            {
                String currentFolder = NormalizeFilename("");
                currentFolder = "\\" + currentFolder.Replace("/", "\\");

                return currentFolder == "\\" + file.Path.Replace("/", "\\").TrimStart('\\');
            });
        }

        /// <summary>
        /// Appends the item's full path, with forward slashes and no leading slash, to the
        /// service's file endpoint.
        /// </summary>
        public override Task<string> GetDirectLink(FileSystemItem file)
        {
            return Task.Run(() => ServiceUrl.Of("https://api.copy.com/rest/files/") + file.FullPath.Replace("\\", "/").TrimStart('/'));
        }

        public override bool RenameFile(FileSystemItem file, string toName)
        {
            // Renames through the item's full path as given, without resolving it against the
            // current folder.
            return this._client.RenameFileAsyn(file.FullPath.Replace("\\", "/"), toName).Result;
        }

        public override bool MoveItem(FileSystemItem file, string toName)
        {
            // Only the destination is resolved against the current folder. The source path is
            // taken from the item as given.
            return this._client.MoveFileAsyn(file.FullPath.Replace("\\", "/"), NormalizeFilename(toName)).Result;
        }

        public override bool Rename(string fromName, string toName)
        {
            // NormalizeFilename already yields forward slashes, so no further Replace is needed
            // for either argument.
            return this._client.MoveFileAsyn(NormalizeFilename(fromName), NormalizeFilename(toName)).Result;
        }

        public override bool CopyItem(FileSystemItem file, string toName)
        {
            throw new NotImplementedException();
        }

        public override Task<string> ShareItem(FileSystemItem file)
        {
            throw new NotImplementedException();
        }

        public override Task<bool> StopShareItem(FileSystemItem file)
        {
            throw new NotImplementedException();
        }

        public override bool CanCopyItem(FileSystemItem file)
        {
            return false;
        }

        public override void Unlink()
        {
        }

        public override bool CanRename
        {
            get { return true; }
        }

        public override bool CanCreateFolders
        {
            get { return true; }
        }

        public override bool CanDeleteFolders
        {
            get { return true; }
        }

        public override bool CanCreateFiles
        {
            get { return false; }
        }

        public override bool CanDeleteFiles
        {
            get { return true; }
        }

        public override bool CanUploadFiles
        {
            get { return true; }
        }

        public override bool CanReadFiles
        {
            get { return true; }
        }

        public override bool CanMove
        {
            get { return true; }
        }

        public override bool CanCopy
        {
            get { return false; }
        }

        public override bool CanShare
        {
            get { return false; }
        }

        public override bool CanDeleteSharedLink
        {
            get { return false; }
        }

        public override bool CanGetDirectLink
        {
            get { return true; }
        }

        public override bool IsRootFolder
        {
            get
            {
                // Accepts "/" as well as "", although ChangeFolder itself only ever stores "" for
                // the root.
                return _currentFolder == "" || _currentFolder == "/";
            }
        }

        public override FileSystemStorageTypes StorageType
        {
            get { return FileSystemStorageTypes.fstNetwork; }
        }

        /// <summary>
        /// Builds a fresh provider from the stored constructor arguments, the same account and the
        /// same UniqueID. The current folder, cached listing and any token loaded from a stream are
        /// not carried over.
        /// </summary>
        public override BaseFileSystemProvider Clone()
        {
            return new CopyFileProvider(_appId, _appPass, _authText, this.Account, this.UniqueID);
        }

        /// <summary>
        /// Hands cancellation to the client. The enumeration methods instead watch the
        /// CancellationTokenSource they are given.
        /// </summary>
        public override void CancelOperation()
        {
            _client.CancelProcess();
        }

        public override AllProviders TypeID
        {
            get { return AllProviders.CopyCom; }
        }

        /// <summary>
        /// Lets callers sign their own HttpWebRequest with the credentials the client uses.
        /// </summary>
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
