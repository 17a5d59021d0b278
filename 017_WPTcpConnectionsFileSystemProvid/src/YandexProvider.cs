/*
 * Presents one Yandex.Disk account as a browsable file system by turning each base-provider
 * operation into calls on a YandexDiskAsyncClient. Most operations block on the client's tasks,
 * and the async ones wrap that work in Task.Run or a started Task. The provider keeps a current
 * folder as a backslash-separated relative path and converts paths to the client's forward-slash
 * form, either through NormalizeFilename, which resolves them against that folder, or by a plain
 * separator swap. GetItems saves the latest raw listing, and ChangeFolder, DirectoryExists and
 * FileExists search only that saved listing. A session is persisted as the account name followed
 * by the token, and a restored token lets GetItems skip logging in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.IO;
using System.Threading;
using System.IO.IsolatedStorage;
using YandexDiskClient;
using YandexDiskClient.Classes;
using WPTcpConnections.Utils;

namespace WPTcpConnections.FileSystemProviders.Yandex
{
    /// <summary>
    /// Every path handed to _client uses forward slashes and has no leading separator.
    /// </summary>
    public class YandexProvider : BaseFileSystemProvider
    {
        public static string StorageName = "YandexDisk";
        private string _appId;
        private string _appPass;
        /// <summary>
        /// Relative path with backslash separators, "" meaning root, for example "Photos\2020";
        /// only the constructor and ChangeFolder assign it.
        /// </summary>
        private string _currentFolder;
        private YandexDiskAsyncClient _client;
        private string _name;
        /// <summary>
        /// Copy of the items from the last successful GetItems call; null until one succeeds, and
        /// not refreshed by ChangeFolder.
        /// </summary>
        private List<YandexDiskitem> _currentList;
        private string _account;
        private string _authText;

       
        /// <summary>
        /// Setting the account also sets the display name, so both always describe the same user.
        /// </summary>
        public override string Account
        {
            get { return _account; }
            set
            {
                _account = value;
                // Name's setter formats the value, so account "user1" gives Name "Yandex.disk
                // (user1)".
                Name = _account;
            }
        }

        public YandexProvider(string appId,string appPass,string authText,string account,Guid guid)
            : base(guid)
        {
            _authText = authText ;
            Account = account;
            _appId = appId;
            _appPass = appPass;
            // The provider's guid is passed to the client as a string; the client is rebuilt from
            // these same arguments by Clone.
            _client = new YandexDiskAsyncClient(_appId, _appPass,false,_authText,guid.ToString(),true);
            // A new provider starts at the root.
            _currentFolder = "";
        }

        public override string Name
        {
            get { return _name; }
            protected set { _name = String.Format("Yandex.disk ({0})", value); }
        }

        public override string CurrentFolder
        {
            get { return _currentFolder; }
        }

        /// <summary>
        /// A null folder becomes "", which NormalizeFilename resolves to the current folder.
        /// </summary>
        public override Task<List<FileSystemItem>> GetItems(bool isRefresh)
        {
            return GetItems(null, isRefresh);
        }

        /// <summary>
        /// Lists a folder without changing _currentFolder; a relative name is resolved against the
        /// current folder first.
        /// </summary>
        public override Task<List<FileSystemItem>> GetItems(string folderName, bool isRefresh)
        {

            return Task.Run<List<FileSystemItem>>(() =>
            {
                List<FileSystemItem> res = new List<FileSystemItem>();
                // With no token yet, a login is attempted first; if it fails, an empty list is
                // returned, without even the ".." entry.
                if (_client.UserToken == null)
                {
                    var logData = _client.LoginAsync().Result;
                    if (logData.Result != OperationResult.Done)
                    {
                        return res;
                    }
                }
                string loadFolder = folderName ?? "";
                
                
                // For example, "2020" while in "Photos" becomes "Photos/2020", and "\Docs" becomes
                // "Docs".
                loadFolder = NormalizeFilename(loadFolder);
                var items = _client.GetItemsAsync(loadFolder, isRefresh).Result;
                // On failure, res stays empty and _currentList keeps the previous listing, but the
                // ".." entry below is still added outside the root.
                if (items.Result == OperationResult.Done)
                {
                    foreach (var yaItem in items.Files)
                    {
                        FileSystemItem cItem = new FileSystemItem(this,
                            yaItem.ItemType == ItemType.itDirectory
                                ? FileSystemItemType.fsiFolder
                                : FileSystemItemType.fsiFile, yaItem.Name, loadFolder, yaItem.ModificationDate);
                            cItem.FileSize = yaItem.Size;
                       
                        cItem.ChangeTime = yaItem.ModificationDate;
                        cItem.CreateTime = yaItem.CreationDate;
                        if (cItem.Type == FileSystemItemType.fsiFile)
                        {
                            // The WebDAV base address plus the item's full path with forward
                            // slashes.
                            cItem.SourceUrl = ServiceUrl.Of("https://webdav.yandex.ru/") + cItem.FullPath.Replace("\\", "/");
                            var ls = cItem.Name.ToLower();
                            // The test is case-insensitive and looks for the extension anywhere in
                            // the name, so both "IMG.JPG" and "a.png" match.
                            if (ls.Contains(".jpg") || ls.Contains(".gif") || ls.Contains(".bmp") ||
                                ls.Contains(".png"))
                            {
                                cItem.HasThumbnail = true;
                            }
                        }
                        res.Add(cItem);
                    }
                    // Saved only after a successful listing, so ChangeFolder and the Exists checks
                    // test names against this folder.
                    _currentList = new List<YandexDiskitem>(items.Files);
                }
                if (loadFolder != "")
                {
                    // The parent entry is made locally with _currentFolder as its path and has no
                    // remote timestamps, so CreateTime is set to now.
                    FileSystemItem pItem = new FileSystemItem(this, FileSystemItemType.fsiFolder, "..", _currentFolder);
                    pItem.CreateTime = DateTime.Now;
                    res.Add(pItem);
                }

                return res;
            });

            
        }

        /// <summary>
        /// преобразует путь, заданный в формате \path\file[.ext], в путь, понимаемый Яндеком
        /// </summary>
        /// <param name="pathToNorm">преобрзуемый путь</param>
        /// <returns></returns>
        private string NormalizeFilename(string pathToNorm)
        {
            // Both separators are accepted on input and the work is done in backslash form.
            string loadFolder = pathToNorm.Replace("/", "\\");
            string loadRoot = _currentFolder.Replace("/", "\\");

            if (loadRoot.StartsWith("\\")) loadRoot = loadRoot.Remove(0, 1);
            // A lone separator means the root, which the client addresses as "".
            if (loadFolder == "\\") loadFolder = "";
            else
            {
                // A leading backslash marks an absolute path, which is kept as given. Anything
                // else is relative to the current folder, and "" stands for the current folder
                // itself.
                if (!loadFolder.StartsWith("\\") && !(_currentFolder == "\\" && _currentFolder == loadFolder))
                {
                    if (loadFolder == "")
                    {
                        loadFolder = loadRoot;
                    }
                    else
                    {
                        // For example, root "Photos" and name "2020" give "Photos\2020".
                        loadFolder = Path.Combine(loadRoot, loadFolder);
                    }
                }
                while (loadFolder.StartsWith("\\")) loadFolder = loadFolder.Remove(0, 1);
            }
            // The result never starts with a separator, for example "Photos/2020".
            return loadFolder.Replace("\\", "/");
        }

        public override void Unlink()
        {
            _client.Logout();
        }

        public override Task<List<FileSystemItem>> EnumerateAllItems(FileSystemItem folderName, CancellationTokenSource _cancelProcess)
        {
            var taskCompl = new TaskCompletionSource<List<FileSystemItem>>();
            var _res = new List<FileSystemItem>();
            // The async lambda runs as a fire-and-forget action, so Task.Start would finish before
            // the awaited listing does. Callers instead wait on taskCompl, which is completed only
            // after the whole tree has been scanned. The token is not given to the Task constructor,
            // so the body runs and completes taskCompl even when cancellation was already requested.
            var opTask = new Task(async () =>
                {
                    try
                    {
                        // Unlike GetItems, this uses the item's full path as is, without resolving
                        // it against the current folder, and asks the client for a refreshed
                        // listing.
                        var res = await _client.GetItemsAsync(folderName.FullPath.Replace("\\","/"), true);
                        if (res.Result == OperationResult.Done)
                        {
                            foreach (var yaItem in res.Files)
                            {
                                // Cancellation only stops the loop, so the items gathered so far
                                // still go to SetResult as a normal result.
                                if(_cancelProcess.IsCancellationRequested)break;
                                if (yaItem.ItemType != ItemType.itDirectory)
                                {
                                    // Paths come from the client's own Path values rather than
                                    // from the requested folder.
                                    FileSystemItem cItem = new FileSystemItem(this, FileSystemItemType.fsiFile ,yaItem.Name, yaItem.Path);
                                    cItem.CreateTime = yaItem.ModificationDate;
                                    cItem.FileSize = yaItem.Size;
                                    // Relative paths start at the enumerated folder's own name:
                                    // enumerating "Photos" gives "Photos\" for its children and
                                    // "Photos\2020\" for those in subfolder "2020".
                                    cItem.EnumRelativePath = folderName.Name + "\\";
                                    _res.Add(cItem);
                                }
                                else
                                {
                                    FileSystemItem cItem = new FileSystemItem(this, FileSystemItemType.fsiFolder, yaItem.Name, yaItem.Path);
                                    cItem.CreateTime = yaItem.ModificationDate;
                                    cItem.FileSize = yaItem.Size;
                                    cItem.EnumRelativePath = folderName.Name + "\\";
                                    _res.Add(cItem);

                                    // Depth-first: each folder entry is followed by its whole
                                    // subtree before its next sibling.
                                    _res.AddRange(scanFolder(cItem.FullPath, _cancelProcess, folderName.Name + "\\" + cItem.Name));

                                }

                            }
                        }
                        else
                        {
                            throw new Exception(res.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A folder at any level that could not be listed fails the whole walk, so a
                        // partial list is never delivered as the complete one.
                        taskCompl.SetException(ex);
                        return;
                    }
                    taskCompl.SetResult(_res);
                });
            opTask.Start();
            return taskCompl.Task;
        }

        /// <summary>
        /// Lists one folder synchronously and recurses into its subfolders, labelling items with
        /// enumFolderName plus a backslash.
        /// </summary>
        private List<FileSystemItem> scanFolder(string folderName, CancellationTokenSource _cancelProcess,string enumFolderName)
        {
            List<FileSystemItem> res = new List<FileSystemItem>();
            try
            {
                // Blocking on .Result wraps client exceptions in an AggregateException, which
                // reaches the caller's SetException in that form.
                var items = _client.GetItemsAsync(folderName.Replace("\\","/"), true).Result;
                if (items.Result == OperationResult.Done)
                {
                    foreach (var yaItem in items.Files)
                    {
                        // After a cancellation each level breaks out of its loop, so the walk
                        // unwinds quickly with a partial list.
                        if (_cancelProcess.IsCancellationRequested)break;
                        if (yaItem.ItemType == ItemType.itFile)
                        {
                            FileSystemItem cItem = new FileSystemItem(this, FileSystemItemType.fsiFile, yaItem.Name, yaItem.Path);
                            cItem.CreateTime = yaItem.ModificationDate;
                            cItem.FileSize = yaItem.Size;
                            cItem.EnumRelativePath = enumFolderName + "\\";
                            res.Add(cItem);
                        }
                        else
                        {
                            FileSystemItem cItem = new FileSystemItem(this, FileSystemItemType.fsiFolder, yaItem.Name, yaItem.Path);
                            cItem.CreateTime = yaItem.ModificationDate;
                            cItem.FileSize = yaItem.Size;
                            cItem.EnumRelativePath = enumFolderName + "\\";
                            res.Add(cItem);

                            res.AddRange(scanFolder(cItem.FullPath, _cancelProcess, enumFolderName + "\\" + cItem.Name));

                        }

                    }
                }
                else
                {
                    throw new Exception(items.Error);
                }
            }
            catch
            {
                // The failure goes up to EnumerateAllItems, which fails the walk.
                throw;
            }
            return res;
        }

        public override bool ChangeFolder(string toFolder)
        {
            // Null, "/" and "\" all return to the root and always succeed.
            if (toFolder == null || toFolder == "/" || toFolder == "\\")
            {
                _currentFolder = "";
                return true;
            }
            string useFolder = null;
            if (toFolder == "..")
            {
                // Dropping the last segment moves one level up, so "Photos\2020" becomes "Photos"
                // and "Photos" becomes "".
                useFolder = _currentFolder.Substring(0, Math.Max(0, _currentFolder.LastIndexOf('\\')));
            }
            else
            {
                // The name is checked against the last listing only, and any entry with that name
                // is accepted whatever its type. Call GetItems after a successful change so the
                // listing matches the new folder.
                var folder = _currentList.Where(x => x.Name == toFolder).FirstOrDefault();
                if (folder != null)
                {
                    // A backslash is inserted only below the root: "" plus "Photos" gives
                    // "Photos", and "Photos" plus "2020" gives "Photos\2020".
                    useFolder = _currentFolder + (_currentFolder != "" ? "\\" : "") + folder.Name;
                }
            }
            if (useFolder != null)
            {
                _currentFolder = useFolder;
                return true;
            }
            // An unknown name leaves the current folder unchanged.
            return false;
        }

        public override bool DeleteFolder(string folderName)
        {
            bool res = false;
            try
            {
                // The path only has its separators swapped, so it is taken from the root and not
                // from the current folder. Any exception, including one from the blocking wait,
                // ends as false.
                var deleteResult = _client.DeleteItem(folderName.Replace("\\", "/")).Result;
                res = deleteResult.Result == OperationResult.Done;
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
                // Resolved against the current folder, so "New" while in "Photos" creates
                // "Photos/New". Exceptions turn into false.
                string loadFolder = NormalizeFilename(createFolder);
                res = _client.CreateFolder(loadFolder).Result;
            }
            catch
            {
            }
            return res;
        }

        public override bool DirectoryExists(string folderName)
        {
            // Matches any entry name in the last listing, whatever its type, and gives false
            // before any listing has succeeded.
            return _currentList != null && _currentList.Where(x => x.Name == folderName).Count() > 0;
        }

        public override bool FileExists(string fileName)
        {
            // Same name-only test as DirectoryExists, so a folder with that name also counts.
            return _currentList != null && _currentList.Where(x => x.Name == fileName).Count() > 0;
        }

        public override FileSystemItem GetFile(string fileName)
        {
            // A PROPFIND of the file itself; null when it is missing or a folder.
            string path = NormalizeFilename(fileName);
            var yaItem = _client.GetItemAsync(path).Result;
            if (yaItem == null || yaItem.ItemType != ItemType.itFile)
                return null;
            // The parent path is everything before the last slash: "Photos/a.jpg" gives "Photos",
            // and a bare "a.jpg" gives "".
            int cut = path.LastIndexOf('/');
            FileSystemItem cItem = new FileSystemItem(this, FileSystemItemType.fsiFile, yaItem.Name, cut < 0 ? "" : path.Substring(0, cut), yaItem.CreationDate);
            cItem.FileSize = yaItem.Size;
            cItem.ChangeTime = yaItem.ModificationDate;
            return cItem;
        }

        public override FileSystemItem GetFolder(string folderName)
        {
            // A folder is found by name in its parent's listing.
            string path = NormalizeFilename(folderName);
            int cut = path.LastIndexOf('/');
            // For "Photos/2020", the parent "Photos" is listed and "2020" is looked for among its
            // directories. With no slash, the root is listed.
            var items = _client.GetItemsAsync(cut < 0 ? "" : path.Substring(0, cut), true).Result;
            if (items.Result != OperationResult.Done)
                return null;
            var yaItem = items.Files.Where(x => x.ItemType == ItemType.itDirectory && x.Name == path.Substring(cut + 1)).FirstOrDefault();
            if (yaItem == null)
                return null;
            FileSystemItem cItem = new FileSystemItem(this, FileSystemItemType.fsiFolder, yaItem.Name, yaItem.Path, yaItem.CreationDate);
            cItem.ChangeTime = yaItem.ModificationDate;
            return cItem;
        }

        public override Stream CreateFile(string fileName)
        {
            // Callers are told about this by CanCreateFiles returning false.
            throw new NotImplementedException();
        }

        public override Task<bool> UploadFileStream(string fileName, Stream fileStream, long streamLenght, IProgress<int> progressReporter,
          CancellationTokenSource _cancelProcess)
        {
            return Task.Run<bool>(async () =>
            {

                // A relative name lands in the current folder. The stream is passed through to the
                // client and is not disposed here.
                var filePath = NormalizeFilename(fileName);
                var uploadResult = await _client.UploadStreamAsync(filePath, fileStream, streamLenght, progressReporter, _cancelProcess);
                // True only when the client reports Done. Cancellation and progress are handled by
                // the client through the passed-in objects.
                return uploadResult.Result == OperationResult.Done;


            });
        }

        public override Stream OpenFile(string fileName, FileMode mode, FileAccess access)
        {
            // The path only has its separators swapped, and the call blocks on the download task.
            // Null is returned unless it finishes with Done.
            var download = _client.DownloadFileAsync(fileName.Replace("\\","/"), false);

            if (download.Result.Result == OperationResult.Done)
            {
                return download.Result.FileStream;
            }
            return null;

        }

        public override Task<Stream> OpenRead(FileSystemItem file)
        {
            // The opened stream is wrapped with the item's FileSize as its length.
            return Task.Run<Stream>(() => { return new ReadOnlyStream(OpenFile(file.FullPath, FileMode.Open, FileAccess.Read), file.FileSize); });
        }

        public override bool DeleteFile(string fileName)
        {
            bool res = false;
            try
            {
                var deleteResult = _client.DeleteItem(fileName.Replace("\\", "/")).Result;
                res = deleteResult.Result == OperationResult.Done;
            }
            catch
            {
            }
            return res;
        }

        public override Task<bool> DeleteFileItem(FileSystemItem file)
        {
            var compl = new TaskCompletionSource<bool>();
            // The delete runs on a started Task and its outcome is passed through compl.
            // DeleteFile already turns client failures into false.
            Task opTask = new Task(() =>
                {
                    compl.SetResult(DeleteFile(file.FullPath));
                });
            opTask.Start();
            return compl.Task;
        }

        public override Task<bool> IsSubfolder(FileSystemItem file)
        {
            return Task.Run<bool>(() =>
                {
                    // Both sides get a leading backslash before the prefix test, so current folder
                    // "Photos\2020" and item "Photos" give "\Photos\2020" starting with "\Photos",
                    // which is true.
                    string baseFolder = ("\\" + NormalizeFilename("").Replace("/", "\\"));
                    string sourceFolder = ("\\" + file.FullPath.Replace("/", "\\"));
                    return baseFolder.StartsWith(sourceFolder);
                });
        }

        public override Task<bool> IsSameFolder(FileSystemItem file)
        {
            return Task.Run<bool>(() =>
            {
                string baseFolder = ("\\" + NormalizeFilename("").Replace("/", "\\"));
                // Compares the current folder with the item's parent path, so it is true when the
                // item lies directly in the current folder.
                string sourceFolder = ("\\" + file.Path.Replace("/", "\\"));
                return baseFolder == sourceFolder;
            });
        }


        public override bool Rename(string fromName, string toName)
        {
            // Blocks on the client's move. Both arguments only have their separators swapped.
            return _client.MoveItem(fromName.Replace("\\", "/"), toName.Replace("\\", "/")).Result;
        }

        public override bool RenameFile(FileSystemItem file, string toName)
        {
            // The new name is resolved against the current folder, not the file's own folder:
            // "b.txt" while in "Photos" moves the file to "Photos/b.txt".
            return Rename(file.FullPath.Replace("\\", "/"), NormalizeFilename(toName));
        }


        public override bool MoveItem(FileSystemItem file, string toName)
        {
            // A move is the same rename, so toName is resolved the same way.
            return RenameFile(file, toName);
        }

        public override bool CopyItem(FileSystemItem file, string toName)
        {
            // toName is a destination folder, and the file keeps its name inside it: "Backup" at
            // the root gives "Backup/a.jpg".
            return _client.CopyItem(file.FullPath.Replace("\\", "/"), (NormalizeFilename(toName) + "/" + file.Name).Replace("\\", "/")).Result;
        }

        public override bool CanCopyItem(FileSystemItem file)
        {
            return true;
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
            get { return true; }
        }

        public override bool IsRootFolder
        {
            // Both the normal root "" and "/" count as root.
            get { return _currentFolder == "" || _currentFolder == "/"; }
        }

        public override FileSystemStorageTypes StorageType
        {
            get { return FileSystemStorageTypes.fstNetwork; }
        }

        public override BaseFileSystemProvider Clone()
        {
            // The copy gets its own client and shares the UniqueID. It starts at the root with no
            // saved listing.
            return new YandexProvider(_appId, _appPass,_authText,_account,UniqueID);
        }

        public override void CancelOperation()
        {
            // Cancels whatever the client is currently running.
            _client.CancelProcess();
        }

        public override bool CanShare
        {
            get { return false; }
        }

        public override Task<string> ShareItem(FileSystemItem file)
        {
            // Never reached through the UI if callers honour CanShare, which is false.
            throw new NotImplementedException();
        }

        public override Task<bool> StopShareItem(FileSystemItem file)
        {
            throw new NotImplementedException();
        }

        public override bool CanGetDirectLink
        {
            get { return true; }
        }

        public override Task<Stream> OpenThumbnail(FileSystemItem file)
        {
            return Task.Run<Stream>(async () =>
            {
                // The thumbnail is requested by the item's full path with forward slashes. Null is
                // returned unless the client reports Done.
                var downloadResult = await _client.DownloadThumbAsync(file.FullPath.Replace("\\", "/"), false);

                if (downloadResult.Result == OperationResult.Done)
                {
                    return new ReadOnlyStream(downloadResult.FileStream,file.FileSize);
                }
                return null;
            });
        }

        public override Task<Stream> OpenFullImage(FileSystemItem file)
        {
            return OpenRead(file);
        }

        public override void LoadFromStream(Stream stream)
        {
            var br = new BinaryReader(stream);
            // The read order, account then token, must match SaveToStream. The reader is not
            // disposed, so the caller's stream stays open.
            Account = br.ReadString();
            // Once a token is set, IsConnected is true and GetItems skips logging in.
            _client.UserToken = new YandexDiskUserToken();
            _client.UserToken.Token = br.ReadString();
        }

        public override void SaveToStream(Stream stream)
        {
            var bw = new BinaryWriter(stream);
            bw.Write(_account);
            // Needs a non-null account and token, so it should only be called on a connected
            // provider.
            bw.Write(_client.UserToken.Token);
        }

        public override AllProviders TypeID
        {
            get
            {
                return AllProviders.YandexDisk;
            }
        }

        public override bool IsConnected()
        {
            // Only checks that a token exists, not that the server still accepts it.
            return _client.UserToken != null;
        }

       
        public override bool CanDeleteSharedLink
        {
            get { return false; }
        }

        public override Task<string> GetDirectLink(FileSystemItem file)
        {
            return Task.Run(() =>
                {
                    return _client.GetDirectLink(file.FullPath.Replace("\\", "/"));
                });
        }

        public override void SaveToFile(string fileName)
        {
            // Uses the application's isolated store; FileMode.Create replaces an existing file
            // with the same name.
            using (var isf = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (var stFile = isf.OpenFile(fileName, FileMode.Create))
                {
                    SaveToStream(stFile);
                }
            }
        }

        public override void LoadFromFile(string fileName)
        {
            using (var isf = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Opening with FileMode.Open fails if no session was saved under that name.
                using (var stFile = isf.OpenFile(fileName, FileMode.Open))
                {
                    LoadFromStream(stFile);
                }
            }

        }

        public override void SetAuthHeaders(HttpWebRequest request)
        {
            // Lets HttpWebRequests built outside the client carry the same authorization the
            // client uses.
            _client.AddAuthHeaders(request);
        }


        public override bool UpdateFileAttributes(FileSystemItem file)
        {
            // Attribute updates are not supported, and the item is left unchanged.
            return false;
            
        }
    }
}
