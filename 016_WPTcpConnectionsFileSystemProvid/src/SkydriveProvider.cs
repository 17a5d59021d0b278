/*
 * Adapts a SkyDriveClient async client to the BaseFileSystemProvider contract, so the app can
 * browse, upload, download, rename, move, share and delete items in the user's cloud drive.
 * Navigation lives in _currentFolder (display path), _currentFolderID and _parentId. GetItems
 * fills _currentList, and ChangeFolder, CreateFolder, UploadFileStream and the existence checks
 * search that cache, so a listing must come first. Most members block on client tasks with
 * .Result, several handing results back through a TaskCompletionSource. Every token change is
 * saved to isolated storage under the provider's UniqueID, and LoadFromFile reads it back in the
 * same field order.
 */
using SkyDriveClient;
using SkyDriveClient.EventArgClasses;
using SkyDriveClient.ObjectClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WPTcpConnections.Utils;

namespace WPTcpConnections.FileSystemProviders
{
    public class SkydriveProvider : BaseFileSystemProvider
    {
        /// <summary>
        /// Public, static and writable, so every instance shares this one value.
        /// </summary>
        public static string StorageName = "OneDrive";

        /// <summary>
        /// Service ID of the folder being listed. The literal "me/skydrive" marks the root, and
        /// IsRootFolder, GetItems and ChangeFolder compare against exactly this string.
        /// </summary>
        private string _currentFolderID = "me/skydrive";
        /// <summary>
        /// Service ID of the current folder's parent, recorded when a folder is entered and
        /// consumed by ChangeFolder("..").
        /// </summary>
        private string _parentId = "";
        private string _name;
        /// <summary>
        /// Backslash-joined display path such as "Docs\Photos"; empty at the root. It is handed to
        /// each listed item as its parent path and compared in IsSubfolder and IsSameFolder.
        /// </summary>
        private string _currentFolder;
        /// <summary>
        /// Raw items from the latest successful listing. Name and path lookups search this cache
        /// instead of querying the service, and CreateFolder appends the folders it creates or
        /// finds.
        /// </summary>
        private List<SkyDriveClient.ObjectClasses.SkyDriveFileItem> _currentList = new List<SkyDriveClient.ObjectClasses.SkyDriveFileItem>();
        SkyDriveClient.SkyDriveAsyncClient _client;
        private string _appID, _secretID; 
        private string[] _scope;
        private string _logintext;
        private string _renewText;
        /// <summary>
        /// Error text from the most recent Login call; the implicit login inside GetItems does not
        /// set it.
        /// </summary>
        public string LastError;
        string _account;

        public override AllProviders TypeID
        {
            get {
                return AllProviders.SkyDrive;
            }
        }

        public override string Account
        {
            get { return _account; }
            // Also resets Name, so the display name follows the account, e.g. "acct1" gives
            // "SkyDrive (acct1)".
            set { _account = value; Name = _account; }
        }

        /// <summary>
        /// Keeps every argument so Clone can rebuild an equivalent provider, then creates the
        /// client. The account goes through Name so the display name gets its formatting.
        /// </summary>
        public SkydriveProvider(string appID, string secretID, string[] scope, string loginText, string renewText, string account, Guid guid) : base (guid)
        {
            _account = account;
            this.Name = account;
            _currentFolder = "";
            _appID = appID;
            _secretID = secretID;
            _scope = scope;
            _logintext = loginText; 
            _renewText = renewText;

            initSkydriveClient();
        }


        public override bool CanReadFiles { get { return true; } }
        
        /// <summary>
        /// Subscribing to OnTokenChanged right after creation means each new or refreshed token is
        /// written to disk as soon as the client reports it. The literal arguments are passed
        /// through unchanged.
        /// </summary>
        private void initSkydriveClient()
        {
            _client = new SkyDriveClient.SkyDriveAsyncClient(_appID, _secretID, _scope,
                _logintext, _renewText, false, "cucu", true);
            _client.OnTokenChanged += _client_OnTokenChanged;
        }

        /// <summary>
        /// Writes account and token to "&lt;UniqueID&gt;.cfg" in isolated storage; LoadFromFile
        /// with the same name restores them.
        /// </summary>
        void _client_OnTokenChanged(object sender, EventArgs e)
        {
            SaveToFile(UniqueID.ToString() + ".cfg");
        }

        /// <summary>
        /// Being async void, callers cannot await this or catch its exceptions; the outcome shows
        /// only through LastError once the login finishes.
        /// </summary>
        public async void Login()
        {
            LoginResultEventArgs result = await _client.LoginAsync(SkyDriveClient.Themes.dark);
            LastError = result.ErrorString;
        }

        /// <summary>
        /// Every assignment wraps the value, so setting "acct1" stores "SkyDrive (acct1)". The
        /// getter returns the wrapped text, so feeding Name back into the setter would wrap it a
        /// second time.
        /// </summary>
        public override string Name
        {

            protected set
            {
                _name = String.Format("SkyDrive ({0})", value);
            }
            get
            {
                return _name;
            }
        }

        public override string CurrentFolder
        {
            get {
                return _currentFolder;
            }
        }

        public override Task<List<FileSystemItem>> GetItems(bool isRefresh)
        {
            // A null name makes the overload below list the current folder.
            return GetItems(null, isRefresh);
        }

        public override Task<List<FileSystemItem>> GetItems(string folderName, bool isRefresh)
        {
            // Runs on a thread-pool thread, so the blocking .Result waits on the client do not tie
            // up the caller's thread.
            return Task.Run<List<FileSystemItem>>(() =>
            {
                List<FileSystemItem> result = new List<FileSystemItem>();

                // Empty and separator-only names all mean the current folder, so they become its
                // service ID; any other value is sent to the service as an ID.
                if (folderName == null || folderName == ""
                    || folderName == "/" || folderName == @"\" || folderName == @"\\")
                {
                    folderName = _currentFolderID;
                }
                // With no token yet, a login is attempted first. If it does not end as Logged, an
                // empty list is returned and _currentList keeps its previous contents.
                if ( _client.UserToken == null)
                {
                    LoginResultEventArgs loginResult = _client.LoginAsync(Themes.dark).Result;
                    if (loginResult.result != LoginResult.Logged)
                    {
                        return result;
                    }
                }
               
                GetFilesEventArgs getFilesResult = _client.GetFilesAsync(folderName, false, isRefresh).Result;
                if (getFilesResult.Result == OperationResult.Done)
                {
                    // Replaced only on success, so after a failed listing the name lookups still
                    // run against the previous folder's items.
                    _currentList = new List<SkyDriveClient.ObjectClasses.SkyDriveFileItem>(getFilesResult.Files);
                    foreach (var item in getFilesResult.Files)
                    {
                        FileSystemItem newItem;
                        // These five service types become files; every other type becomes a
                        // folder.
                        if (item.type == "file" || item.type == "photo" || item.type == "audio"
                            || item.type == "video" || item.type == "notebook")
                        {
                            newItem = new FileSystemItem(this, FileSystemItemType.fsiFile, item.name, _currentFolder);
                            // When the service supplies a thumbnail it is copied onto the item and
                            // both thumbnail flags are set; otherwise the flags keep their
                            // defaults.
                            if (item.thumbnail != null)
                            {
                                newItem.Thumbnail = item.thumbnail;
                                newItem.HasThumbnail = true;
                                newItem.IsDirectThumbnail = true;
                            }
                            
                        }
                        else
                        {
                            newItem= new FileSystemItem(this, FileSystemItemType.fsiFolder, item.name, _currentFolder);
                        }
                        
                        // An item counts as shared only when its sharing map has an "access" entry
                        // whose value differs from "Just me"; without the key it stays unshared.
                        if (item.shared_with.ContainsKey("access") && item.shared_with["access"] != "Just me")
                        {
                            newItem.IsShared = true;
                            newItem.SharedLink = item.link;
                        }
                        newItem.NativeType = item.type;
                        newItem.NativeID = item.id;
                        newItem.ChangeTime = item.updated_time;
                        newItem.CreateTime = item.created_time;
                        newItem.FileSize = item.size;
                        result.Add(newItem);
                    }
                }
                // Outside the root a ".." entry carrying the current folder's own ID is appended
                // last. It is added even when the listing failed, so a failed listing in a
                // subfolder returns just this entry.
                if (_currentFolderID != "me/skydrive")
                {
                    FileSystemItem newItem = new FileSystemItem(this, FileSystemItemType.fsiFolder, "..", _currentFolderID);
                    newItem.NativeID = _currentFolderID;
                    newItem.NativeType = "folder";
                    newItem.CreateTime = DateTime.Now;
                    newItem.ChangeTime = DateTime.Now;
                    result.Add(newItem);
                    
                }
                
                return result;
            });

        }

        /// <summary>
        /// Updates the three navigation fields and returns whether the move happened. Null, "/" and
        /// "\" jump to the root, ".." climbs one level, and any other name must match an item of
        /// the last listing, so GetItems must have listed the current folder first.
        /// </summary>
        public override bool ChangeFolder(string toFolder)
        {
            

            if (toFolder == null || toFolder == "/" || toFolder==@"\")
            {
                _currentFolder = "";
                _currentFolderID = "me/skydrive";
                return true;
            }

            // Separators are stripped, so "\Photos" and "Photos/" both match the name "Photos".
            string folderName = toFolder.Replace(@"\", "").Replace("/", "");
            if (folderName == "..")
            {
                // At the root ".." has nowhere to go, so the method falls through to return false.
                if (_currentFolderID != "me/skydrive")
                {
                    // A parent ID containing '!' is treated as a real folder whose own record is
                    // fetched; any other parent ID sends navigation straight to the root.
                    if (System.Linq.Enumerable.Contains(_parentId, '!'))
                    {
                        // Files[0] is taken as the parent folder itself; its parent_id becomes the
                        // next _parentId, so repeated ".." keeps climbing.
                        var parentResult = _client.GetFilesAsync(_parentId, true, false).Result;
                        if (parentResult.Result == OperationResult.Done && parentResult.Files.Count > 0)
                        {
                            // The last segment of the display path is dropped, for example
                            // "Docs\Photos" becomes "Docs".
                            _currentFolder = _currentFolder.Substring(0, Math.Max(0, _currentFolder.LastIndexOf('\\')));
                            _currentFolderID = parentResult.Files[0].id;
                            _parentId = parentResult.Files[0].parent_id;
                            return true;
                        }
                        // When the parent cannot be fetched, no navigation field changes.
                        return false;
                    }
                    else
                    {
                        _currentFolder = "";
                        _currentFolderID = "me/skydrive";
                        _parentId = "";
                        return true;
                    }
                }
                
                
                return false;
            }

            // Matches by display name and takes the first hit, so with two items of one name the
            // earlier in the listing wins; a file of that name also matches.
            SkyDriveFileItem skyDriveItem = _currentList.Where(x => x.name == folderName).FirstOrDefault();
            if (skyDriveItem != null)
            {
                // Example: from "Docs" entering "Photos" gives "Docs\Photos"; from the root it
                // gives just "Photos".
                _currentFolder = _currentFolder + ((_currentFolder != "") ? "\\" : "") + skyDriveItem.name;
                _currentFolderID = skyDriveItem.id;
                _parentId = skyDriveItem.parent_id;
                return true;
            }

            return false;
        }

        public override void Unlink()
        {
            _client.Logout();
        }

        public override bool DeleteFolder(string folderName)
        {
            // Folders are deleted through the same call as files; the argument is passed to the
            // service as an item ID.
            return DeleteFile(folderName);
        }

        /// <summary>
        /// Creates the backslash path createFolder and returns true only when the service reports
        /// Done; it returns false when the folder already exists. inFolder is not used. A nested
        /// path needs its parent found by path in _currentList.
        /// </summary>
        public override bool CreateFolder(string createFolder, string inFolder)
        {
            char[] delimiterChars = { '\\' };
            string[] words = createFolder.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

            string pathToCreate = "";
            string newName = "";
            string newPath = "";
            // Example: "A\B" splits into ["A","B"], so newName is "B" and the parent is sought by
            // path "A". Empty segments are dropped, so "\A\\B\" splits the same way.
            if (words.Count() > 1)
            {
                newName = words[words.Length - 1];
                var tmpL = words.ToList();
                tmpL.RemoveAt(tmpL.Count - 1);
                string fullPath = string.Join(@"\", tmpL.ToArray());
                var folder = _currentList.Where(x => x.path == fullPath).FirstOrDefault();
                // If no cached item has that path, the create call below still runs with an empty
                // parent ID and an empty newPath.
                if (folder != null)
                {
                    // Lists the parent's children to see whether newName already exists there; in
                    // this list an item's path is compared with the bare name.
                    var folderFiles = _client.GetFilesAsync(folder.id + "/files", false, false).Result;
                    if (folderFiles.Result == OperationResult.Done)
                    {
                        var foundFolder = folderFiles.Files.Where(x => x.path == newName).FirstOrDefault();
                        if (foundFolder != null)
                        {
                            // An existing folder is cached with its full path so later nested
                            // paths below it resolve, and false reports that nothing was created.
                            foundFolder.path = folder.path + @"\" + newName;
                            _currentList.Add(foundFolder);
                            
                            return false;
                        }
                    }
                    pathToCreate = folder.id;
                    newPath = folder.path + @"\" + newName;
                }
            }
            else
            {
                // A single-segment name is created in the current folder unless a cached item
                // already has that path.
                var folder = _currentList.Where(x => x.path == createFolder).FirstOrDefault();
                if (folder == null)
                {
                    
                    pathToCreate = _currentFolderID;
                    newName = createFolder;
                    newPath = createFolder;
                }
                else
                {
                    return false;
                }
            }

            // The whole original path, createFolder, is passed to the client alongside the parent
            // ID and the new name.
            CreateFolderEventArgs createFolderResult = _client.CreateFolderAsync(pathToCreate, newName, createFolder, null).Result;
            if (createFolderResult.Result == OperationResult.Done && createFolderResult.newFolder!= null)
            {
                // The new folder is stamped with its computed path and cached, so a following call
                // for "A\B" can find "A" without a new listing.
                createFolderResult.newFolder.path = newPath;
                _currentList.Add(createFolderResult.newFolder);
            }
            return (createFolderResult.Result == OperationResult.Done);
        }

        public override bool DirectoryExists(string folderName)
        {
            // Both existence checks compare display names in the last listing only, with no
            // service call and no distinction between files and folders.
            if (_currentList != null)
                return _currentList.Where(x => x.name == folderName).Count() > 0;
            return false;
        }

        public override bool FileExists(string fileName)
        {
            return _currentList.Where(x => x.name == fileName).Count() > 0;
        }

        /// <summary>
        /// Treats fileName as a service ID, fetches that record and maps the first result, or
        /// returns null when the call fails or yields nothing. The item's parent path is its
        /// parent's service ID rather than a display path, and CreateTime takes the update time.
        /// </summary>
        public override FileSystemItem GetFile(string fileName)
        {
            GetFilesEventArgs getFilesResult = _client.GetFilesAsync(fileName, false, false).Result;
            FileSystemItem newItem = null;
            if (getFilesResult.Result == OperationResult.Done && getFilesResult.Files.Count > 0)
            {
                SkyDriveFileItem item  = getFilesResult.Files[0];
                if (item.type == "file" || item.type == "photo" || item.type == "audio"
                || item.type == "video" || item.type == "notebook")
                {
                    newItem = new FileSystemItem(this, FileSystemItemType.fsiFile, item.name, item.parent_id);
                }
                else
                {
                    newItem = new FileSystemItem(this, FileSystemItemType.fsiFolder, item.name, item.parent_id);
                }
                newItem.NativeType = item.type;
                newItem.NativeID = item.id;
                newItem.CreateTime = item.updated_time;
                newItem.FileSize = item.size;
            }

            return newItem;
        }

        public override FileSystemItem GetFolder(string folderName)
        {
            // Same lookup, since the ID fetch returns files and folders alike and the item's type
            // decides which kind is built.
            return GetFile(folderName);
        }

        public override System.IO.Stream CreateFile(string fileName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// fileName is a service ID. mode and access are not used; the whole file comes back as one
        /// stream, or null when the download fails.
        /// </summary>
        public override System.IO.Stream OpenFile(string fileName, System.IO.FileMode mode, System.IO.FileAccess access)
        {
            var downloadResult = _client.DownloadFilesAsync(fileName, null, false).Result;
            if (downloadResult.Result == OperationResult.Done)
            {
                return downloadResult.FileContent;
            }
            return null;
        }

        public override Task<System.IO.Stream> OpenRead(FileSystemItem file)
        {
            return Task.Run<System.IO.Stream>(() =>
            {
                // Wraps the downloaded stream in ReadOnlyStream together with the item's FileSize;
                // a null from OpenFile goes into the wrapper unchanged.
                return new ReadOnlyStream( OpenFile(file.NativeID, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Read), file.FileSize);
            });
        }



        public override bool DeleteFile(string fileName)
        {
            // fileName is the item's service ID, as DeleteFileItem passes NativeID.
            var deleteResult = _client.DeleteFileAsync(fileName).Result;

            return (deleteResult.Result == OperationResult.Done);
        }

        public override bool Rename(string fromName, string toName)
        {
            try
            {
                // fromName is the item's service ID. toName is inserted into the JSON body as is,
                // e.g. "a.txt" gives { "name":"a.txt" }.
                var updateResult = _client.UpdateFilePropertyAsync(null, fromName, "{ \"name\":\"" + toName + "\" }").Result;
                return (updateResult.Result == OperationResult.Done);
            }
            catch
            {
                return false;
            }
        }

        public override bool CanRename
        {
            get {
                return true;
            }
        }


        public override bool CanCreateFolders
        {
            get {
                return true;
            }
        }

        public override bool CanDeleteFolders
        {
            get {
                return true;
            }
        }

        public override bool CanCreateFiles
        {
            get {
                return false;
            }
        }

        public override bool CanDeleteFiles
        {
            get {
                return true;
            }
        }

        public override bool IsRootFolder
        {
            get {
                // Depends only on the service ID, not on the display path.
                return _currentFolderID == "me/skydrive";
            }
        }

        public override FileSystemStorageTypes StorageType
        {
            get {
                return FileSystemStorageTypes.fstNetwork;
            }
        }

        public override BaseFileSystemProvider Clone()
        {
            // The copy starts at the root with a new client and no token, but shares UniqueID, so
            // it saves to and loads from the same .cfg file.
            return new SkydriveProvider(_appID, _secretID, _scope, _logintext, _renewText, _account, UniqueID);
        }

        public override bool CanUploadFiles
        {
            get {
                return true;
            }
        }

        /// <summary>
        /// Completes the returned task with whether the service reported Done, or with false on any
        /// exception instead of faulting. The started Task runs an async lambda and ends at its
        /// first await, so callers must follow compl, never task.
        /// </summary>
        public override Task<bool> UploadFileStream(string fileName, System.IO.Stream fileStream,
            long streamLenght, IProgress<int> progressReporter,
            System.Threading.CancellationTokenSource _cancelProcess)
        {

            TaskCompletionSource<bool> compl = new TaskCompletionSource<bool>();
            var task = new Task(async () =>
            {
                try
                {

                    char[] delimiterChars = { '\\' };
                    string[] words = fileName.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

                    string pathToCreate = "";
                    string newName = "";
                    // A nested name like "A\b.txt" uploads "b.txt" into the cached folder whose
                    // path is "A"; if none matches, the parent ID stays empty. A plain name goes
                    // into the current folder.
                    if (words.Count() > 1)
                    {
                        newName = words[words.Length - 1];
                        var tmpL = words.ToList();
                        tmpL.RemoveAt(tmpL.Count - 1);
                        string fullPath = string.Join(@"\", tmpL.ToArray());
                        var folder = _currentList.Where(x => x.path == fullPath).FirstOrDefault();
                        if (folder != null)
                        {
                            pathToCreate = folder.id;
                        }
                    }
                    else
                    {
                        pathToCreate = _currentFolderID;
                        newName = fileName;
                    }

                    // progressReporter and the cancellation source go straight to the client; the
                    // literal true is passed through unchanged.
                    UploadFileEventArgs uploadResult = await _client.UploadFileAsync(pathToCreate, newName, fileStream, streamLenght,
                        true, null, progressReporter, _cancelProcess);

                    compl.SetResult(uploadResult.Result == OperationResult.Done);

                }
                catch
                {
                    compl.SetResult(false);
                }
        });

            task.Start();
            return compl.Task;
        }

        public override void CancelOperation()
        {
            _client.CancelAsync();

        }

        public override bool RenameFile(FileSystemItem file, string toName)
        {

            // Renames by the item's service ID, not by its display name.
            return Rename(file.NativeID, toName);
        }

        public override Task<bool> DeleteFileItem(FileSystemItem file)
        {
            TaskCompletionSource<bool> compl = new TaskCompletionSource<bool>();
            // The delete runs on a started task and its result is handed back through compl.
            var task = new Task(() =>
                {        
                    compl.SetResult(DeleteFile(file.NativeID));
                });

            task.Start();
            return compl.Task;
        }

        /// <summary>
        /// Collects every item below folderName depth first: each folder is followed directly by
        /// its own contents through scanFolder. EnumRelativePath is the chain of folder names above
        /// the item plus a backslash, e.g. a file in subfolder "B" of "A" gets "A\B\". Cancellation
        /// or an exception stops the walk and the items gathered so far are returned.
        /// </summary>
        public override Task<List<FileSystemItem>> EnumerateAllItems(FileSystemItem folderName, System.Threading.CancellationTokenSource _cancelProcess)
        {
            TaskCompletionSource<List<FileSystemItem>> taskCompl = new TaskCompletionSource<List<FileSystemItem>>();
            var task = new Task(async () =>
            {
                List<FileSystemItem> _res;
                _res = new List<FileSystemItem>();
                try
                {


                    // Only this first level awaits; scanFolder blocks with .Result for deeper
                    // levels.
                    var getFilesResult = await _client.GetFilesAsync(folderName.NativeID, false, false);
                    if (getFilesResult.Result == OperationResult.Done)
                    {
                        foreach (var item in getFilesResult.Files)
                        {
                            // Checked before each item, so cancelling keeps what was already
                            // gathered and skips the rest of this level; scanFolder checks the
                            // same source.
                            if (_cancelProcess.IsCancellationRequested)
                            {
                                break;
                            }
                            if (item.type == "file" || item.type == "photo" || item.type == "audio"
                            || item.type == "video" || item.type == "notebook")
                            {
                                var _fileSystemItem = new FileSystemItem(this, FileSystemItemType.fsiFile, item.name, item.parent_id);
                                _fileSystemItem.NativeType = item.type;
                                _fileSystemItem.NativeID = item.id;
                                _fileSystemItem.CreateTime = item.updated_time;
                                _fileSystemItem.FileSize = item.size;
                                _fileSystemItem.EnumRelativePath = folderName.Name + @"\";
                                _res.Add(_fileSystemItem);
                            }
                            else
                            {
                                var _fileSystemItem = new FileSystemItem(this, FileSystemItemType.fsiFolder, item.name, item.parent_id);
                                _fileSystemItem.NativeType = item.type;
                                _fileSystemItem.NativeID = item.id;
                                _fileSystemItem.CreateTime = item.updated_time;
                                _fileSystemItem.FileSize = item.size;
                                _fileSystemItem.EnumRelativePath = folderName.Name + @"\";
                                _res.Add(_fileSystemItem);
                                // The subfolder's contents follow it immediately, keeping parents
                                // ahead of their children in the result.
                                _res.AddRange(scanFolder(_fileSystemItem.NativeID, _cancelProcess, folderName.Name + "\\" + _fileSystemItem.Name));
                            }
                        }
                    }

                }
                catch
                {
                }

                taskCompl.SetResult(_res);

            });

            task.Start();
            return taskCompl.Task;
        }


        /// <summary>
        /// Recursive helper: lists the folder with the given service ID and returns its items, each
        /// subfolder followed by its own contents. enumFolderName is this folder's relative path
        /// and grows by one name per level. Any exception ends this level and returns what it
        /// gathered so far.
        /// </summary>
        private List<FileSystemItem> scanFolder(string folderName, System.Threading.CancellationTokenSource _cancelProcess, string enumFolderName)
        {
                List<FileSystemItem> _res;
                _res = new List<FileSystemItem>();
                try
                {


                    var getFilesResult = _client.GetFilesAsync(folderName, false, false).Result;
                    foreach (var item in getFilesResult.Files)
                    {
                        if (_cancelProcess.IsCancellationRequested)
                        {
                            break;
                        }
                        if (item.type == "file" || item.type == "photo" || item.type == "audio"
                        || item.type == "video" || item.type == "notebook")
                        {
                            var _fileSystemItem = new FileSystemItem(this, FileSystemItemType.fsiFile, item.name, item.parent_id);
                            _fileSystemItem.NativeType = item.type;
                            _fileSystemItem.NativeID = item.id;
                            _fileSystemItem.CreateTime = item.updated_time;
                            _fileSystemItem.FileSize = item.size;
                            _fileSystemItem.EnumRelativePath = enumFolderName + @"\";
                            _res.Add(_fileSystemItem);
                        }
                        else
                        {
                            var _fileSystemItem = new FileSystemItem(this, FileSystemItemType.fsiFolder, item.name, item.parent_id);
                            _fileSystemItem.NativeType = item.type;
                            _fileSystemItem.NativeID = item.id;
                            _fileSystemItem.CreateTime = item.updated_time;
                            _fileSystemItem.FileSize = item.size;
                            _fileSystemItem.EnumRelativePath = enumFolderName + @"\";
                            _res.Add(_fileSystemItem);
                            _res.AddRange(scanFolder(_fileSystemItem.NativeID, _cancelProcess, enumFolderName + "\\" + _fileSystemItem.Name));
                        }
                    }

                }
                catch
                {
                }

                return _res;          
        }

        public override Task<bool> IsSubfolder(FileSystemItem file)
        {
            TaskCompletionSource<bool> compl = new TaskCompletionSource<bool>();
            var task = new Task(() =>
                {
                    // Plain prefix test on display paths, e.g. FullPath "Docs" with current path
                    // "Docs\Photos" gives true.
                    compl.SetResult(_currentFolder.StartsWith(file.FullPath));
                });

            task.Start();
            return compl.Task;
        }

        public override Task<bool> IsSameFolder(FileSystemItem file)
        {
            TaskCompletionSource<bool> compl = new TaskCompletionSource<bool>();
            var task = new Task(() =>
                {
                    // Exact, case-sensitive comparison of the current display path with the item's
                    // Path.
                    compl.SetResult(_currentFolder == file.Path);
                });

            task.Start();
            return compl.Task;
        }

        public override bool CanMove
        {
            get {
                return true;
            }
        }

        public override bool MoveItem(FileSystemItem file, string toName)
        {
            // Moves the item into the current folder; toName is not used. This call differs from
            // CopyItem only in the last flag.
            var result = _client.MoveItemAsync(file.NativeID, _currentFolderID, false).Result;
            return (result.Result == OperationResult.Done);
        }

        public override bool CopyItem(FileSystemItem file, string toName)
        {
            var result = _client.MoveItemAsync(file.NativeID, _currentFolderID, true).Result;
            return (result.Result == OperationResult.Done);
        }

        public override bool CanCopy
        {
            get {
                return true;
            }
        }

        public override bool CanCopyItem(FileSystemItem file)
        {
            // Only files can be copied; folders are refused.
            return file.Type == FileSystemItemType.fsiFile;
        }

        public override bool CanShare
        {
            get {
                return true;
            }
        }

        
        public override Task<string> ShareItem(FileSystemItem file)
        {
            // Returns the service's share link, or null when the request does not finish as Done.
            return Task.Run<string>(async () =>
            {
                string link = null;
                var result = await _client.ShareLinkPropertyAsync(file.NativeID);
                if (result.Result == OperationResult.Done)
                {
                    link = result.Link;
                }
                return link;
            }); 
        }
        public override Task<bool> StopShareItem(FileSystemItem file)
        {
            throw new NotImplementedException();
        }

        public override Task<System.IO.Stream> OpenThumbnail(FileSystemItem file)
        {
            return Task.Run<System.IO.Stream>(async () =>
                {
                    // Both image methods ask the client for a thumbnail, "album" size here and
                    // "normal" in OpenFullImage, and wrap it with the item's FileSize.
                    var result = await _client.DownloadThumbnailAsync(file.NativeID, "album", false);
                    return new ReadOnlyStream(result.FileContent, file.FileSize);
                });
        }
        public override Task<System.IO.Stream> OpenFullImage(FileSystemItem file)
        {
            return Task.Run<System.IO.Stream>(async () =>
            {
                var result = await _client.DownloadThumbnailAsync(file.NativeID, "normal", false);
                return new ReadOnlyStream(result.FileContent, file.FileSize);
            }); 
        }

        /// <summary>
        /// Reads fields in exactly the order SaveToStream writes them: account, Code, expiry as a
        /// DateTime binary long, RefreshToken, Token. Setting Account also resets Name. The reader
        /// is not disposed, so the caller's stream stays open.
        /// </summary>
        public override void LoadFromStream(System.IO.Stream stream)
        {
            var reader = new System.IO.BinaryReader(stream);
            Account = reader.ReadString();
            _client.UserToken = new LiveUserToken();
            _client.UserToken.Code = reader.ReadString();
            _client.UserToken.ExpiresIn = DateTime.FromBinary(reader.ReadInt64());
            _client.UserToken.RefreshToken = reader.ReadString();
            _client.UserToken.Token = reader.ReadString();   
        }

        /// <summary>
        /// Needs an existing UserToken and non-null account and token strings, since BinaryWriter
        /// rejects null strings. The writer is left undisposed so the stream stays open for its
        /// owner.
        /// </summary>
        public override void SaveToStream(System.IO.Stream stream)
        {
            var writer = new System.IO.BinaryWriter(stream);
            writer.Write(_account);
            writer.Write(_client.UserToken.Code);
            writer.Write(_client.UserToken.ExpiresIn.ToBinary()); writer.Write(_client.UserToken.RefreshToken);
            writer.Write(_client.UserToken.Token);
        }

        public override bool IsConnected()
        {
            // Counts as connected whenever a token object exists; its expiry is not checked.
            return _client.UserToken != null;
        }

        public override bool CanDeleteSharedLink { get { return false; } }
        public override bool CanGetDirectLink { get { return true; } }
        public override Task<string> GetDirectLink(FileSystemItem file)
        {
            return Task.Run<string>(() =>
            {
                // The client builds the URL from the service ID; the call runs on a pool thread.
                return _client.GetDirectUrl(file.NativeID);
            }); 
        }

        public override void SaveToFile(string fileName)
        {
            using (var isoStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
            {
                // FileMode.Create overwrites any earlier file of that name.
                using (var stream = isoStore.OpenFile(fileName, System.IO.FileMode.Create))
                {
                    SaveToStream(stream);
                }
            }
        }
        public override void LoadFromFile(string fileName)
        {
            using (var isoStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
            {
                // FileMode.Open throws if nothing was ever saved under this name.
                using (var stream = isoStore.OpenFile(fileName, System.IO.FileMode.Open))
                {
                    LoadFromStream(stream);
                }
            }
        }

        public override void SetAuthHeaders(System.Net.HttpWebRequest request)
        {
            
        }

        public override bool UpdateFileAttributes(FileSystemItem file)
        {
            return false;
        }

        public delegate void OnDownloadItem(string entryName, System.IO.Stream data, object archive);

        /// <summary>
        /// new hides any AddToZip of the base class, so handlers attached through a
        /// BaseFileSystemProvider reference are not raised by AddItemToZip.
        /// </summary>
        public new event OnDownloadItem AddToZip;

        /// <summary>
        /// Downloads the file and hands it to this provider's AddToZip handlers.
        /// </summary>
        public override void AddItemToZip(FileSystemItem item, string entryName, object archive)
        {
            // Blocks until the download is open and disposes the stream once the handlers return,
            // so they must read it before returning; the download happens even when no handler is
            // attached.
            using (System.IO.Stream data = Task.Run(() => OpenRead(item)).Result)
                if (AddToZip != null) AddToZip(entryName, data, archive);
        }
        
    }
    
}
