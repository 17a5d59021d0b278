using DropboxClient;
using DropboxClient.EventArgs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WPTcpConnections.Utils;

namespace WPTcpConnections.FileSystemProviders.Dropbox
{
    /// <summary>
    /// Dropbox Storage layer
    /// </summary>
    public class DropboxProvider : BaseFileSystemProvider
    {
        /// <summary>
        /// Storage Name - definition from App
        /// </summary>
        public static string StorageName = "Dropbox";

        private string _name;
        private string _currentFolder;
        private DropboxAsyncClient _client;
        private string _appKey;
        private string _appSecret;
        private List<DropboxItem> _currentList;
        private string _account;
        private string _authtext;

        /// <summary>
        /// Initialization of Dropbox storage provider
        /// </summary>
        /// <param name="appKey">Dropbox app key</param>
        /// <param name="appSecret">Dropbox app secret</param>
        /// <param name="authtext">Authentication code on the client side</param>
        /// <param name="account">Account taken from previous session, for creation new must by null</param>
        /// <param name="guid">unique guid</param>
        public DropboxProvider(string appKey, string appSecret, string authtext, string account, Guid guid)
            : base(guid)
        {
            _authtext = authtext;
            _account = account;
            Name = account;
            _currentFolder = "";
            _appKey = appKey;
            _appSecret = appSecret;

            // The provider's guid is passed to the client as a string, so the client and the saved
            // configuration share one identity.
            _client = new DropboxAsyncClient(appKey, appSecret, false, _authtext, guid.ToString(), true);
            _client.OnTokenChanged += _client_OnTokenChanged;
        }

        /// <summary>
        /// An event occurs on the side of the user has changed a token (for automatic keeping the current session)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _client_OnTokenChanged(object sender, EventArgs e)
        {
            // The session file is named after the provider's unique ID. Each token change
            // overwrites it, and LoadFromFile reads the same name back later.
            SaveToFile(base.UniqueID.ToString() + ".cfg");
        }


        /// <summary>
        /// Gets or sets an account of provider
        /// </summary>
        public override string Account
        {
            get
            {
                return _account;
            }
            set
            {
                _account = value;
                // Setting the account also rebuilds the display name to match.
                Name = _account;
            }
        }


        public override AllProviders TypeID
        {
            get { return AllProviders.Dropbox; }
        }


        /// <summary>
        /// Logination to the Dropbox
        /// </summary>
        public async void Login()
        {
            await this._client.LoginAsync();
        }

        /// <summary>
        /// Gets or sets a name of provider
        /// </summary>
        public override string Name
        {
            get { return _name; }
            protected set
            {
                // The stored name always carries the "Dropbox (...)" wrapper, so the getter never
                // returns the raw account.
                _name = String.Format("Dropbox ({0})", value);
            }
        }


        /// <summary>
        /// Gets an current folder
        /// </summary>
        public override string CurrentFolder { get { return _currentFolder; } }


        /// <summary>
        /// Enumerator for get all items in the current folder 
        /// </summary>
        /// <param name="isRefresh">Is need to refresh data</param>
        /// <returns>List for items in folder as task operation</returns>
        public override Task<List<FileSystemItem>> GetItems(bool isRefresh)
        {
            return GetItems(null, isRefresh);
        }



        /// <summary>
        /// Enumerator for get all items in the specific folder
        /// </summary>
        /// <param name="folderName">Folder for scan</param>
        /// <param name="isRefresh">Is need to refresh data</param>
        /// <returns>List for items in folder as task operation</returns>
        public override Task<List<FileSystemItem>> GetItems(string folderName, bool isRefresh)
        {
            return Task.Run(() =>
                {
                    var items = new List<FileSystemItem>();

                    //check if the client has logged on and if not, login synchronously
                    if (this._client.UserToken == null || this._client.UserToken.OauthToken == "")
                    {
                        // Blocking on .Result is acceptable only because this body runs on a pool
                        // thread through Task.Run. If sign-in fails, an empty list is returned
                        // instead of an exception.
                        DefaultOperationArgs login = this._client.LoginAsync().Result;
                        if (login.Result != DropboxClient.Classes.OperationResult.Ok)
                        {
                            return items;
                        }
                    }

                    // A null folder means the current folder. NormalizeFilename resolves the empty
                    // string against _currentFolder.
                    if (folderName == null)
                    {
                        folderName = "";
                    }
                    folderName = this.NormalizeFilename(folderName);

                    GetFilesArgs result = this._client.GetFilesAsync(folderName).Result;
                    // A BadToken reply means the stored session has expired. One new sign-in and a
                    // single retry are attempted; a second failure is not retried again.
                    if (result.Result == DropboxClient.Classes.OperationResult.BadToken)
                    {
                        //login again and retry request
                        DefaultOperationArgs login = this._client.LoginAsync().Result;
                        if (login.Result != DropboxClient.Classes.OperationResult.Ok)
                        {
                            return items;
                        }
                        result = this._client.GetFilesAsync(folderName).Result;
                    }

                    // The raw Dropbox list is kept in _currentList, because ChangeFolder,
                    // DirectoryExists and FileExists look names up in it. Those methods only see
                    // the most recent listing.
                    if (result.Files != null)
                        _currentList = new List<DropboxItem>(result.Files);
                    else
                        _currentList = new List<DropboxItem>();

                    foreach (var item in _currentList)
                    {
                        var newItem = new FileSystemItem(this, item.IsDir ? FileSystemItemType.fsiFolder : FileSystemItemType.fsiFile, item.Name, item.Path, item.modified);
                        newItem.ChangeTime = item.modified;
                        newItem.FileSize = item.Size;
                        newItem.HasThumbnail = item.HasThumbnail;
                        newItem.Thumbnail = item.Thumbnail;
                        items.Add(newItem);
                    }

                    //add a ".." if we are not at the root folder
                    if (folderName != "")
                    {
                        // The ".." item carries the current folder as its path, and its creation
                        // time is set to now because Dropbox provides no time for it.
                        var parentDir = new FileSystemItem(this, FileSystemItemType.fsiFolder, "..", this._currentFolder);
                        parentDir.CreateTime = DateTime.Now;
                        items.Add(parentDir);
                    }

                    return items;
                });
        }

        /// <summary>
        /// Turns a path into the form the Dropbox client expects: forward slashes and no leading
        /// slash. Both separators are accepted on input. Working in backslashes lets
        /// System.IO.Path.Combine join the parts before converting back.
        /// </summary>
        private string NormalizeFilename(string pathToNorm)
        {
            string path = pathToNorm.Replace("/", "\\");
            // The current folder is kept with backslashes, for example "Docs\Photos". It is copied
            // here without a leading separator so that Combine does not treat it as rooted.
            string currentFolder = _currentFolder.Replace("/", "\\");
            if (currentFolder.StartsWith("\\"))
                currentFolder = currentFolder.Remove(0, 1);


            // A lone separator means the account root, which the client addresses with an empty
            // path.
            if (path == "\\")
            {
                return "";
            }

            // Paths that are not rooted are resolved against the current folder, so a name like
            // "a.txt" while in "Docs" becomes "Docs/a.txt", and an empty name yields the current
            // folder itself.
            if (!path.StartsWith("\\") && (_currentFolder != "\\" || _currentFolder != path))
            {
                if (path == "")
                {
                    path = currentFolder;
                }
                else
                {
                    path = System.IO.Path.Combine(currentFolder, path);
                }
            }

            // Any number of leading separators is stripped, so "\\Docs" and "Docs" end up the
            // same, as "Docs".
            while (path.StartsWith("\\"))
            {
                path = path.Remove(0, 1);
            }


            // Example: input "Photos" with current folder "Docs" combines to "Docs\Photos" and is
            // returned as "Docs/Photos".
            return path.Replace("\\", "/");
        }

        /// <summary>
        /// Retrieves a list of items inside the folder and its subfolders
        /// </summary>
        /// <param name="folderName">Filename - if null for root</param>
        /// <param name="_cancelProcess">Global cancelation cancelation</param>
        /// <returns>List for items in folder as task operation</returns>
        public override Task<List<FileSystemItem>> EnumerateAllItems(FileSystemItem folderName, System.Threading.CancellationTokenSource _cancelProcess)
        {
            // A TaskCompletionSource is used because the Task wraps an async lambda. The outer
            // Task finishes at the first await, while taskCompl finishes only once the whole tree
            // has been collected.
            var taskCompl = new TaskCompletionSource<List<FileSystemItem>>();

            var _res = new List<FileSystemItem>();
            // A null folder is the root: it is listed as "", and its items' relative paths start
            // at its contents (a file directly in it gets "").
            string enumFolderName = folderName == null ? "" : folderName.Name + "\\";
            // The token is not given to the Task constructor: the body always runs, so taskCompl is
            // completed even when cancellation was already requested (the loop then stops at once).
            var task = new Task(async () =>
            {
                try
                {
                    // Only the top level is awaited here. Subfolders are read by scanFolder, which
                    // blocks on .Result at each level.
                    GetFilesArgs result = await this._client.GetFilesAsync(folderName == null ? "" : folderName.FullPath.Replace("\\", "/"));
                    if (result.Result == DropboxClient.Classes.OperationResult.Ok)
                    {
                        foreach (var item in result.Files)
                        {
                            // Cancellation stops the loop but keeps the items already collected.
                            // The partial list is still delivered as the result.
                            if (_cancelProcess.IsCancellationRequested)
                                break;

                            //provide all files/folder in sub-one
                            if (!item.IsDir)
                            {
                                var fitem = new FileSystemItem(this, FileSystemItemType.fsiFile, item.Name, item.Path);
                                fitem.CreateTime = item.modified;
                                fitem.FileSize = item.Size;
                                // EnumRelativePath records where the item sits relative to the
                                // enumerated folder, starting with that folder's own name. For
                                // example, files directly in "Docs" get "Docs\".
                                fitem.EnumRelativePath = enumFolderName;
                                _res.Add(fitem);
                            }
                            else
                            {
                                var fitem = new FileSystemItem(this, FileSystemItemType.fsiFolder, item.Name, item.Path);
                                fitem.CreateTime = item.modified;
                                fitem.FileSize = item.Size;
                                fitem.EnumRelativePath = enumFolderName;
                                _res.Add(fitem);
                                // Each folder is added before its contents, so a consumer can
                                // create it before writing the files inside it.
                                _res.AddRange(scanFolder(fitem.FullPath, _cancelProcess, enumFolderName + fitem.Name));
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(result.Error);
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

            task.Start();
            return taskCompl.Task;
        }


        /// <summary>
        /// Recursive, depth first. enumFolderName grows by one segment per level, for example
        /// "Docs\Photos\2019", and ends with a separator when stored.
        /// </summary>
        private List<FileSystemItem> scanFolder(string folderName, System.Threading.CancellationTokenSource _cancelProcess, string enumFolderName)
        {
            var _res = new List<FileSystemItem>();
            try
            {
                // This is a synchronous wait on the pool thread that is running the enumeration.
                GetFilesArgs result = this._client.GetFilesAsync(folderName.Replace("\\", "/")).Result;
                if (result.Result == DropboxClient.Classes.OperationResult.Ok)
                {
                    foreach (var item in result.Files)
                    {
                        if (_cancelProcess.IsCancellationRequested)
                            break;

                        //provide all files/folder in sub-one
                        if (!item.IsDir)
                        {
                            var fitem = new FileSystemItem(this, FileSystemItemType.fsiFile, item.Name, item.Path);
                            fitem.CreateTime = item.modified;
                            fitem.FileSize = item.Size;
                            fitem.EnumRelativePath = enumFolderName + "\\";
                            _res.Add(fitem);
                        }
                        else
                        {
                            var fitem = new FileSystemItem(this, FileSystemItemType.fsiFolder, item.Name, item.Path);
                            fitem.CreateTime = item.modified;
                            fitem.FileSize = item.Size;
                            fitem.EnumRelativePath = enumFolderName + "\\";
                            _res.Add(fitem);
                            // Recursion depth follows the folder depth in the account, with one
                            // blocking request for every folder.
                            _res.AddRange(scanFolder(fitem.FullPath, _cancelProcess, enumFolderName + "\\" + fitem.Name));
                        }
                    }
                }
                else
                {
                    throw new Exception(result.Error);
                }
            }
            catch
            {
                // The failure goes up to EnumerateAllItems, which fails the walk.
                throw;
            }

            return _res;
        }

        /// <summary>
        /// Deletes all informations about account
        /// </summary>
        public override void Unlink()
        {
            this._client.Logout();
        }




        /// <summary>
        /// Changes a current folder
        /// </summary>
        /// <param name="toFolder">Folder name</param>
        /// <returns></returns>
        public override bool ChangeFolder(string toFolder)
        {
            // Null, "/" and "\" all mean the root, which is stored as the empty string.
            if (toFolder == null || toFolder == "/" || toFolder == "\\")
            {
                _currentFolder = "";
                return true;
            }

            string resFolder = null;

            if (toFolder == "..")
            {
                // "Docs\Photos" gives "Docs". On a single segment such as "Docs" it gives "", which
                // is the root.
                resFolder = _currentFolder.Substring(0, Math.Max(0, _currentFolder.LastIndexOf('\\')));
            }
            else
            {
                // Only names from the last listing are accepted. A name that was not returned by
                // GetItems fails with false, and the current folder stays unchanged.
                var dir = this._currentList.Where(x => x.Name == toFolder).FirstOrDefault();
                if (dir != null)
                {
                    // No separator is added at the root, so the root plus "Docs" gives "Docs"
                    // rather than "\Docs".
                    resFolder = _currentFolder + (_currentFolder != "" ? "\\" : "") + dir.Name;
                }
            }

            if (resFolder != null)
            { _currentFolder = resFolder; return true; }
            else
                return false;
        }

        /// <summary>
        /// Deletes a folder
        /// </summary>
        /// <param name="folderName">Folder name</param>
        /// <returns>If the method was successful</returns>
        public override bool DeleteFolder(string folderName)
        {
            var _res = false;
            try
            {
                // The path only has its separators converted; it is not resolved against the
                // current folder, so callers pass a full path.
                _res = this._client.DeleteItem(folderName.Replace("\\", "/")).Result;


            }
            catch
            {


            }



            return _res;
        }

        /// <summary>
        /// Creates a folder
        /// </summary>
        /// <param name="createFolder">Folder name for create</param>
        /// <param name="inFolder">Specific folder</param>
        /// <returns>If the method was successful</returns>
        public override bool CreateFolder(string createFolder, string inFolder)
        {
            var _res = false;
            try
            {
                var path = this.NormalizeFilename(createFolder);
                // A null reply from the client counts as failure. Exceptions are swallowed and
                // also reported as false.
                _res = this._client.CreateFolderAsync(path).Result != null;
            }
            catch 
            {



            }

            return _res;
        }

        /// <summary>
        /// Deletes a file
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <returns>If the method was successful</returns>
        public override bool DeleteFile(string fileName)
        {
            var _res = false;
            try
            {
                _res = this._client.DeleteItem(fileName.Replace("\\", "/")).Result;
            }
            catch
            {
            }

            return _res;
        }

        /// <summary>
        /// Delete a file as async task
        /// </summary>
        /// <param name="file">File for delete</param>
        /// <returns>If the method was successful similar for DeleteFolder</returns>
        public override Task<bool> DeleteFileItem(FileSystemItem file)
        {
            var compl = new TaskCompletionSource<bool>();

            // A Task plus a TaskCompletionSource lets the synchronous DeleteFile run off the
            // calling thread.
            var task = new Task(() =>
                {
                    compl.SetResult(this.DeleteFile(file.FullPath));
                });

            task.Start();
            return compl.Task;
        }

        /// <summary>
        /// Checks if the item is a subfolder
        /// </summary>
        /// <param name="file">Item for check</param>
        /// <returns>If the folder a subfolder</returns>
        public override Task<bool> IsSubfolder(FileSystemItem file)
        {
            return Task.Run(() =>
                {
                    // The current folder with a leading backslash, for example "\Docs", is
                    // compared with the item's path.
                    var rootFolder = "\\" + NormalizeFilename("").Replace("/", "\\");
                    return rootFolder.StartsWith(file.FullPath.Replace("/", "\\"));
                });
        }

        /// <summary>
        /// Checks if the item is a current (same folder)
        /// </summary>
        /// <param name="file">Item name for check</param>
        /// <returns>If the folder a same folder, same folder - anable delete</returns>
        public override Task<bool> IsSameFolder(FileSystemItem file)
        {
            return Task.Run(() =>
                {
                    var rootFolder = "\\" + NormalizeFilename("").Replace("/", "\\");
                    return rootFolder == file.Path.Replace("/", "\\");
                });
        }

        /// <summary>
        /// Checks if a folder or file exists
        /// </summary>
        /// <param name="folderName">Folder name</param>
        /// <returns>If the item exists</returns>
        public override bool DirectoryExists(string folderName)
        {

            if (this._currentList != null)
            {
                // Matching is by name only, within the last listing, and applies to both files and
                // folders.
                return this._currentList.Where(x => x.Name == folderName).Count() > 0;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if a folder or file exists
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <returns>If the item exists</returns>
        public override bool FileExists(string fileName)
        {
            return this._currentList != null && this._currentList.Where(x => x.Name == fileName).Count() > 0;
        }

        /// <summary>
        /// Upload a file to storage
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <param name="fileStream">File stream</param>
        /// <param name="streamLenght">Size of stream</param>
        /// <param name="progressReporter">For reporting progess from 0 to 100</param>
        /// <param name="_cancelProcess">Global cancelation cancelation</param>
        /// <returns>If the method was successful</returns>
        public override Task<bool> UploadFileStream(string fileName, System.IO.Stream fileStream, long streamLenght, IProgress<int> progressReporter, System.Threading.CancellationTokenSource _cancelProcess)
        {
            return Task.Run(async () =>
                {
                    // The file name is resolved against the current folder before upload. A null
                    // reply means the upload failed.
                    DropboxItem result = await this._client.UploadStreamAsync(this.NormalizeFilename(fileName), fileStream, streamLenght, progressReporter, _cancelProcess);
                    return result != null;
                });
        }

        /// <summary>
        /// Get one single file
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <returns>File item</returns>
        public override FileSystemItem GetFile(string fileName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Get single folder
        /// </summary>
        /// <param name="folderName">Folder name</param>
        /// <returns>Folder item</returns>
        public override FileSystemItem GetFolder(string folderName)
        {
            throw new NotSupportedException();
        }






        /// <summary>
        /// Create a file
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <returns>File stream</returns>
        public override System.IO.Stream CreateFile(string fileName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Open a file
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <param name="mode">Mode of opening</param>
        /// <param name="access">Access to file</param>
        /// <returns>File stream</returns>
        public override System.IO.Stream OpenFile(string fileName, System.IO.FileMode mode, System.IO.FileAccess access)
        {
            // This blocks until the download finishes. On any result other than Ok it returns
            // null.
            DownloadFileArgs result = this._client.DownloadFileAsync(fileName.Replace("\\", "/"), false).Result;
            if (result.Result == DropboxClient.Classes.OperationResult.Ok)
            { return result.FileStream; }
            else
            {
                return null;
            }
        }





        public override Task<System.IO.Stream> OpenRead(FileSystemItem file)
        {
            return Task.Run(() =>
                {
                    // The stream is wrapped with the size known from the listing, which gives the
                    // reader a fixed length.
                    return (System.IO.Stream)new ReadOnlyStream(this.OpenFile(file.FullPath, System.IO.FileMode.Open, System.IO.FileAccess.Read), file.FileSize);
                });
        }

        /// <summary>
        /// Rename a file/folder to new name
        /// </summary>
        /// <param name="fromName">Original name</param>
        /// <param name="toName">New name</param>
        /// <returns>If the method was successful</returns>
        public override bool Rename(string fromName, string toName)
        {
            // This blocks on the rename request. A null reply counts as failure.
            return this._client.RenameItem(fromName, toName).Result != null;

        }

        /// <summary>
        /// Rename a file/folder to new name
        /// </summary>
        /// <param name="file">File for rename</param>
        /// <param name="toName">New name</param>
        /// <returns>If the method was successful</returns>
        public override bool RenameFile(FileSystemItem file, string toName)
        {
            return this.Rename(file.FullPath.Replace("\\", "/"), this.NormalizeFilename(toName));
        }

        /// <summary>
        /// Update file/folder attributes
        /// </summary>
        /// <param name="file">File</param>
        /// <returns></returns>
        public override bool UpdateFileAttributes(FileSystemItem file)
        {
            //platform is not supported yet
            return false;
        }

        /// <summary>
        /// Gets if provider can support a function
        /// </summary>
        public override bool CanRename { get { return true; } }

        /// <summary>
        /// Gets if provider can support a function
        /// </summary>
        public override bool CanCreateFolders { get { return true; } }

        /// <summary>
        /// Gets if provider can support a function
        /// </summary>
        public override bool CanDeleteFolders { get { return true; } }

        /// <summary>
        /// Gets if provider can support a function
        /// </summary>
        public override bool CanCreateFiles { get { return false; } }

        /// <summary>
        /// Gets if provider can support a function
        /// </summary>
        public override bool CanDeleteFiles { get { return true; } }

        /// <summary>
        /// Gets if provider can support a function
        /// </summary>
        public override bool CanUploadFiles { get { return true; } }

        /// <summary>
        /// Gets if provider can support a function
        /// </summary>
        public override bool CanReadFiles { get { return true; } }

        /// <summary>
        /// Gets if is current folder a root folder
        /// </summary>
        public override bool IsRootFolder { get { return (_currentFolder == null || _currentFolder == "/" || _currentFolder == "\\" || _currentFolder == ""); } }

        /// <summary>
        /// Gets a type of storage
        /// </summary>
        public override FileSystemStorageTypes StorageType { get { return FileSystemStorageTypes.fstNetwork; } }

        /// <summary>
        /// Clone provider with same settings
        /// </summary>
        /// <returns>Cloned provider</returns>
        public override BaseFileSystemProvider Clone()
        {

            // The clone shares the same guid, so it reads and writes the same session file.
            return new DropboxProvider(this._appKey, this._appSecret, this._authtext, this._account, this.UniqueID);
        }

        /// <summary>
        /// Cancel all currently running operation - all pars/ops
        /// </summary>
        public override void CancelOperation()
        {
            this._client.CancelProcess();
        }


        /// <summary>
        /// Gets if provider has a function
        /// </summary>
        public override bool CanMove
        {
            get { return true; }
        }

        /// <summary>
        /// Moves a item to new location
        /// </summary>
        /// <param name="file">File</param>
        /// <param name="toName">New name</param>
        /// <returns>If the operation was successful</returns>
        public override bool MoveItem(FileSystemItem file, string toName)
        {
            return this.RenameFile(file, toName);
        }

        /// <summary>
        /// Copy a item to new location
        /// </summary>
        /// <param name="file">File for copy</param>
        /// <param name="toName">Destination location</param>
        /// <returns></returns>
        public override bool CopyItem(FileSystemItem file, string toName)
        {
            return this._client.CopyItem(NormalizeFilename(file.FullPath), NormalizeFilename(toName) + "/" + file.Name).Result != null;
        }

        /// <summary>
        /// Gets if provider has a function
        /// </summary>
        public override bool CanCopy
        {
            get { return true; }
        }

        /// <summary>
        /// Gets if provider has a function
        /// </summary>
        public override bool CanCopyItem(FileSystemItem file)
        {
            return true;
        }

        /// <summary>
        /// Gets if provider has a function
        /// </summary>
        public override bool CanShare
        {
            get { return true; }
        }

        /// <summary>
        /// Share a item
        /// </summary>
        /// <param name="file">File for share</param>
        /// <returns>For Dropbox it's return specific shared link for item</returns>
        public override Task<string> ShareItem(FileSystemItem file)
        {
            return Task.Run(async () =>
                {
                    string res = null;
                    var link = await this._client.ShareItemAsync(this.NormalizeFilename(file.FullPath));
                    if (link != null)
                    {
                        res = link;
                    }

                    return res;
                });
        }

        /// <summary>
        /// Stop share item
        /// </summary>
        /// <param name="file">File for share</param>
        /// <returns></returns>
        public override Task<bool> StopShareItem(FileSystemItem file)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets if provider has a function
        /// </summary>
        public override bool CanGetDirectLink
        {
            get { return true; }
        }

        /// <summary>
        /// Open thumbnail for item
        /// </summary>
        /// <param name="file">File for open</param>
        /// <returns>File stream of thumbnail as task</returns>
        public override Task<System.IO.Stream> OpenThumbnail(FileSystemItem file)
        {
            return Task.Run<System.IO.Stream>(async () =>
                {
                    DownloadFileArgs result = await this._client.DownloadThumbnailAsync(file.FullPath.Replace("\\", "/"), false);
                    if (result.Result == DropboxClient.Classes.OperationResult.Ok)
                    { return new ReadOnlyStream(result.FileStream, result.DownloadedSize); }
                    else
                    {
                        return null;
                    }
                });
        }

        /// <summary>
        /// Open a full size image for item
        /// </summary>
        /// <param name="file">File for open</param>
        /// <returns>File stream as task</returns>
        public override Task<System.IO.Stream> OpenFullImage(FileSystemItem file)
        {
            return this.OpenRead(file);
        }

        /// <summary>
        /// Load a serialized object provider
        /// </summary>
        /// <param name="stream">Stream with serialized storage settings</param>
        public override void LoadFromStream(System.IO.Stream stream)
        {
            var br = new System.IO.BinaryReader(stream);
            // The read order must match SaveToStream exactly: account, user ID, token, token
            // secret.
            this.Account = br.ReadString();
            this._client.UserToken = new DropboxClient.Classes.DropboxToken();
            this._client.UserToken.UserId = br.ReadString();
            this._client.UserToken.OauthToken = br.ReadString();
            this._client.UserToken.OauthTokenSecret = br.ReadString();
        }

        /// <summary>
        /// Saves a serialized object provider
        /// </summary>
        /// <param name="stream">Stream for saves serialized storage setting</param>
        public override void SaveToStream(System.IO.Stream stream)
        {
            var bw = new System.IO.BinaryWriter(stream);
            // BinaryWriter writes strings length-prefixed. Writing a null string throws, so a new
            // provider's null account is written as "", and a token must exist before saving.
            bw.Write(_account ?? "");
            bw.Write(this._client.UserToken.UserId);
            bw.Write(this._client.UserToken.OauthToken);
            bw.Write(this._client.UserToken.OauthTokenSecret);
        }

        /// <summary>
        /// Checks if provider is already connected with cloud
        /// </summary>
        /// <returns></returns>
        public override bool IsConnected()
        {
            // Only the token object's presence is checked here; its contents are not.
            return (this._client.UserToken != null);
        }

        /// <summary>
        /// Gets if provider has function
        /// </summary>
        public override bool CanDeleteSharedLink { get { return false; } }

        /// <summary>
        /// Get direct link for item
        /// </summary>
        /// <param name="file">File for get direct link</param>
        /// <returns>Direct link as text as task</returns>
        public override Task<string> GetDirectLink(FileSystemItem file)
        {
            return Task.Run(() =>
                {
                    return this._client.GetDirectLink(file.FullPath.Replace("\\", "/"));
                });
        }

        /// <summary>
        /// Saves a serialized object provider with specific file name
        /// </summary>
        /// <param name="fileName">File name for save</param>
        public override void SaveToFile(string fileName)
        {
            // FileMode.Create truncates any earlier session file before the new one is written.
            using (System.IO.IsolatedStorage.IsolatedStorageFile isoStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (var saveStream = isoStore.OpenFile(fileName, System.IO.FileMode.Create))
                {
                    SaveToStream(saveStream);
                }
            }
        }

        /// <summary>
        /// Load settings object provider with specific file name
        /// </summary>
        /// <param name="fileName">File name for load</param>
        public override void LoadFromFile(string fileName)
        {
            using (System.IO.IsolatedStorage.IsolatedStorageFile isoStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
            {
                // FileMode.Open throws if no session was saved under this name.
                using (var loadStream = isoStore.OpenFile(fileName, System.IO.FileMode.Open))
                {
                    LoadFromStream(loadStream);
                }
            }
        }

        /// <summary>
        /// For web client - set auth headers, interface to client 
        /// module for update HttpWebRequest request before execution
        /// </summary>
        /// <param name="request">HttpWebRequest for update</param>
        public override void SetAuthHeaders(System.Net.HttpWebRequest request)
        {
            _client.AddAuthHeaders(request);
        }
    }
}
