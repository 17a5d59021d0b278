/*
 * Presents a Google Drive account as a file-system provider, turning the listings returned by
 * GoogleDriveAsyncClient into FileSystemItem objects and mapping path-style calls onto Drive item
 * IDs. Navigation state is kept as a backslash display path (_currentFolder), the current folder's
 * ID and its parent's ID, and _currentList holds the most recent listing. GetItems fills that
 * listing, and ChangeFolder, CreateFolder, UploadFileStream, DirectoryExists and FileExists
 * resolve names against it, so a folder must be listed before names inside it can be used. The
 * OAuth token is stored in isolated storage and written again whenever the client reports a token
 * change.
 */
using GoogleDriveClient;
using GoogleDriveClient.Classes;
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WPTcpConnections.Utils;

namespace WPTcpConnections.FileSystemProviders.GoogleDrive
{
    public class GoogleDriveProvider : BaseFileSystemProvider
    {
        /// <summary>
        /// Kept so Clone can build a new provider with the same credentials.
        /// </summary>
        string _clientId;
        string _clientSecret;
        GoogleDriveAsyncClient _client;
        public static string StorageName = "Google Drive";
        String _name;
        String _currentFolder;
        String _account;
        CancellationTokenSource _cancelOperation;
        /// <summary>
        /// Most recent listing from GetItems. Name and FullPath lookups in the other methods search
        /// it, and CreateFolder appends the folders it creates.
        /// </summary>
        List<GoogleDriveItem> _prevFolder;
        List<GoogleDriveItem> _currentList;

        /// <summary>
        /// Setting the account also renames the provider, because the display name is built from
        /// it.
        /// </summary>
        public override string Account
        {
            get { return _account; }
            set
            {
                _account = value;
                Name = _account;
            }
        }

        /// <summary>
        /// Reads the fields in the order SaveToStream writes them: version, account, expiry as
        /// DateTime binary, OAuth token, refresh token. The reader is not disposed, so the stream
        /// stays open and the caller owns it. LoadFromFile closes it through its using block.
        /// </summary>
        public override void LoadFromStream(System.IO.Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            int version = reader.ReadInt32();
            Account = reader.ReadString();
            _client.UserToken = new GoogleDriveToken();
            _client.UserToken.ExpiresIn = DateTime.FromBinary(reader.ReadInt64());
            _client.UserToken.OauthToken = reader.ReadString();
            _client.UserToken.RefreshToken = reader.ReadString();

            // From here on, every token refresh the client reports is written back to storage at
            // once.
            _client.OnTokenChanged += _client_OnTokenChanged;            
        }

        /// <summary>
        /// The file name is the provider's UniqueID plus ".cfg", so each provider instance has its
        /// own token file.
        /// </summary>
        void _client_OnTokenChanged(object sender, EventArgs e)
        {
            SaveToFile(UniqueID.ToString() + ".cfg");
        }

        /// <summary>
        /// Needs a loaded token: UserToken, the account and both token strings must be non-null,
        /// because BinaryWriter.Write(string) rejects null. The writer is left undisposed, so
        /// closing the stream is up to the caller.
        /// </summary>
        public override void SaveToStream(System.IO.Stream stream)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(_version);
            writer.Write(_account);
            writer.Write(_client.UserToken.ExpiresIn.ToBinary());
            writer.Write(_client.UserToken.OauthToken);
            writer.Write(_client.UserToken.RefreshToken);
        }

        public override string Name
        {
            get { return _name; }
            protected set
            {
                // Wraps the account, e.g. account "work" gives "GDrive (work)".
                _name = string.Format("GDrive ({0})", value);
            }
        }

        /// <summary>
        /// Empty until the first GetItems call, which replaces it with the root folder ID reported
        /// by the client.
        /// </summary>
        private string _currentFolderID = "";
        /// <summary>
        /// Parent ID of the current folder. ChangeFolder uses it to step up one level and resets it
        /// to "" at the root.
        /// </summary>
        private string _parentId = "";
        private int _version = 1;

        /// <summary>
        /// The client gets the provider's GUID as a string, and the name is set through the Name
        /// setter. No token is loaded here; LoadFromFile or LoadFromStream supplies it.
        /// </summary>
        public GoogleDriveProvider(string clientId, string clientSecret, string account,Guid guid)
            : base(guid)
        {
            _account = account;
            _clientId = clientId;
            _clientSecret = clientSecret;
            _client = new GoogleDriveAsyncClient(clientId, clientSecret, false, guid.ToString(), true);
            Name = account;
            _currentFolder = "";
        }

        public override String CurrentFolder
        {
            get
            {
                return _currentFolder;
            }
        }

        /// <summary>
        /// Copied from the client after each GetItems call. It stays null until the first listing.
        /// </summary>
        string _rootFolderID;

        public override Task<List<FileSystemItem>> GetItems(bool isRefresh)
        {
            return GetItems(null, isRefresh);
        }

        /// <summary>
        /// Runs on a worker thread and blocks on the client call. An empty or slash-only folderName
        /// lists the current folder ID. Any other name is looked up in the previous listing and
        /// replaced by that item's ID when found; otherwise the name itself is sent as the ID.
        /// Resolving a name does not change the current folder, so only ChangeFolder moves the
        /// navigation state.
        /// </summary>
        public override Task<List<FileSystemItem>> GetItems(String folderName, bool isRefresh)
        {
            return Task.Run<List<FileSystemItem>>(() =>
            {
                List<FileSystemItem> res = new List<FileSystemItem>();

                string realFolder = folderName;
                if (realFolder == null || realFolder == "" || realFolder == "/" || realFolder == "\\" || realFolder == @"/")
                {
                    realFolder = _currentFolderID;
                }
                else
                    if (_currentList != null)
                    {
                        var folder = _currentList.Where(x => x.Name == realFolder).FirstOrDefault();
                        if (folder != null)
                            realFolder = folder.InternalID;
                    }

                GetFilesArgs args = _client.GetFilesAsync(realFolder, isRefresh).Result;
                _rootFolderID = _client.rootFolderID;
                // On the first call the current folder ID is still "", so it is set to the root
                // here. Later calls to IsRootFolder and ChangeFolder then compare real IDs.
                if (_currentFolderID == "")
                    _currentFolderID = _rootFolderID;

                // When the result is not Done, an empty list is returned and _currentList keeps
                // the previous listing.
                if (args.Result == OperationResult.Done)
                {
                    // Replaced only on success, so later name lookups always see the last listing
                    // that succeeded.
                    _currentList = new List<GoogleDriveItem>(args.Files);
                    foreach (GoogleDriveItem itm in args.Files)
                    {
                        FileSystemItem newItem;
                        if (itm.IsFolder)
                        {
                            newItem = new FileSystemItem(this, FileSystemItemType.fsiFolder, itm.Name, _currentFolder, itm.CreationDate);
                            newItem.ChangeTime = itm.CreationDate;                            
                            newItem.NativeType = "folders";
                        }
                        else
                            {
                                newItem = new FileSystemItem(this,FileSystemItemType.fsiFile, itm.Name, _currentFolder, itm.CreationDate);
                                newItem.NativeType = "files";
                                newItem.ChangeTime = itm.CreationDate;
                                newItem.SourceUrl = itm.DownloadURL;
                                // An item counts as having a thumbnail only when Drive returned a
                                // non-empty thumbnail value.
                                newItem.HasThumbnail = itm.Thumbnail != null && itm.Thumbnail != "";
                                newItem.Thumbnail = itm.Thumbnail;
                                if (newItem.HasThumbnail && itm.IsDirectThumbnail)
                                {
                                    newItem.IsDirectThumbnail = true;                                    
                                }
                            }
                        newItem.IsShared = itm.IsShared;
                        newItem.FileSize = itm.Size;
                        newItem.NativeID = itm.InternalID;                        
                        
                        res.Add(newItem);
                    }
                    // Outside the root, a synthetic ".." folder is added. Its NativeID is the
                    // current folder ID, and callers reach the parent through ChangeFolder("..").
                    if (_currentFolderID != _rootFolderID)
                    {
                        FileSystemItem newItem = new FileSystemItem(this, FileSystemItemType.fsiFolder, "..", (_currentFolderID == "" ? _rootFolderID : _currentFolderID));

                        newItem.NativeID = _currentFolderID;
                        newItem.NativeType = "folders";
                        newItem.CreateTime = DateTime.Now;                        
                        res.Add(newItem);
                    }
                }

                return res;
            });
        }

        /// <summary>
        /// The Task is built from an async lambda, so it counts as finished at the first await.
        /// Completion is therefore signalled through the TaskCompletionSource, which is always set,
        /// also after an exception or cancellation, with whatever was collected up to that point.
        /// </summary>
        public override Task<List<FileSystemItem>> EnumerateAllItems(FileSystemItem folderName,CancellationTokenSource _cancelProcess)
        {            
            TaskCompletionSource<List<FileSystemItem>> taskCompl = new TaskCompletionSource<List<FileSystemItem>>();
            List<FileSystemItem> _res = new List<FileSystemItem>();

            var t = new Task(async () =>
            {
                try
                {
                    // Top-level children are fetched with refresh set to true, bypassing anything
                    // cached from GetItems.
                    GetFilesArgs args = await _client.GetFilesAsync(folderName.NativeID, true);
                    if (args.Result == OperationResult.Done)
                    {
                        foreach (GoogleDriveItem itm in args.Files)
                        {
                            // Cancellation is checked before each item, so a running recursive
                            // scan ends at its next item and still returns partial results.
                            if (_cancelProcess.IsCancellationRequested)
                            {
                                break;
                            }

                            FileSystemItem newItem;
                            if (itm.IsFolder)
                            {
                                newItem = new FileSystemItem(this,FileSystemItemType.fsiFolder, itm.Name, itm.ParentID);
                                newItem.NativeType = "folders";                                
                                newItem.NativeID = itm.InternalID;
                                newItem.CreateTime = itm.CreationDate;
                                newItem.FileSize = 0;
                                // EnumRelativePath is the path relative to the enumerated folder.
                                // For example, enumerating "Photos" whose subfolder "2020" holds
                                // a.jpg gives the "2020" entry "Photos\" and a.jpg "Photos\2020\".
                                newItem.EnumRelativePath = folderName.Name + "\\";
                                _res.Add(newItem);                                
                                // The folder's own entry is followed right away by its whole
                                // subtree, so the result is in depth-first, pre-order.
                                _res.AddRange(scanFolder(newItem.NativeID, _cancelProcess, folderName.Name + "\\" + newItem.Name));
                                
                            }
                            else
                            {
                                newItem = new FileSystemItem(this,FileSystemItemType.fsiFile, itm.Name, itm.ParentID);
                                newItem.NativeType = "files";
                                newItem.NativeID = itm.InternalID;                                
                                newItem.CreateTime = itm.CreationDate;                                
                                newItem.FileSize = itm.Size;
                                newItem.EnumRelativePath = folderName.Name + "\\";
                                _res.Add(newItem);                                                                 
                            }
                        }
                    }
                }
                catch
                {
 
                }

                taskCompl.SetResult(_res);

            }, _cancelProcess.Token);
            t.Start();
            return taskCompl.Task;
        }

        /// <summary>
        /// Recursive, synchronous helper for EnumerateAllItems. It blocks on each listing call and
        /// returns every item under the folder ID. enumFolderName is the backslash path built so
        /// far, and each nested folder adds "\\" plus its name.
        /// </summary>
        List<FileSystemItem> scanFolder(string folderName,CancellationTokenSource _cancelProcess,string enumFolderName)
        {
            List<FileSystemItem> _res = new List<FileSystemItem>();
            
            try
            {
                GetFilesArgs args = _client.GetFilesAsync(folderName, true).Result;

                if (args.Result == OperationResult.Done)
                {
                    foreach (GoogleDriveItem itm in args.Files)
                    {
                        if (_cancelProcess.IsCancellationRequested)
                        {
                            break;
                        }

                        FileSystemItem newItem;
                        if (itm.IsFolder)
                        {
                            newItem = new FileSystemItem(this,FileSystemItemType.fsiFolder, itm.Name, itm.ParentID);
                            newItem.NativeType = "folders";
                            newItem.NativeID = itm.InternalID;
                            newItem.CreateTime = itm.CreationDate;
                            newItem.FileSize = 0;
                            newItem.EnumRelativePath = enumFolderName + "\\";
                            _res.Add(newItem);
                            _res.AddRange(scanFolder(newItem.NativeID, _cancelProcess, enumFolderName + "\\" + newItem.Name));
                        }
                        else
                        {
                            newItem = new FileSystemItem(this,FileSystemItemType.fsiFile, itm.Name, itm.ParentID);
                            newItem.NativeType = "files";
                            newItem.NativeID = itm.InternalID;
                            newItem.CreateTime = itm.CreationDate;
                            newItem.FileSize = itm.Size;
                            newItem.EnumRelativePath = enumFolderName + "\\";
                            _res.Add(newItem);                            
                        }
                    }
                }
            }
            catch
            {
 
            }

            return _res;
        }              

        /// <summary>
        /// Null, "/" or "\\" jumps to the root. Other values have every slash removed before use,
        /// so "\\Docs" and "Docs/" both become "Docs". Only names in the last listing can be
        /// entered, and the new folder is not listed here, so callers call GetItems next.
        /// </summary>
        public override bool ChangeFolder(String toFolder)
        {
            if (toFolder == null || toFolder == "/" || toFolder == "\\")
            {
                _currentFolder = "";
                _currentFolderID = _rootFolderID;
                return true;
            }

            string folderName = toFolder.Replace("\\", "").Replace("/","");
            
            // Fails at the root. When the parent is not the root, the parent item is fetched so
            // its own parent ID is known for the next step up. When the parent is the root, all
            // navigation state is reset.
            if (folderName == "..")
            {
                if (_currentFolderID != _rootFolderID)
                {
                    if (_parentId != _rootFolderID)
                    {
                        GoogleDriveItem itm = _client.GetItemAsync(_parentId, false).Result;
                        if (itm != null)
                        {
                            // "A\B" gives "A". The display path is trimmed to match the ID change.
                            _currentFolder = _currentFolder.Substring(0, Math.Max(0, _currentFolder.LastIndexOf('\\')));
                            _currentFolderID = itm.InternalID;                            
                            _parentId = itm.ParentID;
                            return true;
                        }
                        else
                            return false;
                    }
                    else
                    {
                        _currentFolder = "";
                        _currentFolderID = _rootFolderID;
                        _parentId = "";
                        return true;
                    }
                }
                return false;
            }

            // Entering a subfolder adds its name to the display path, e.g. "" plus "Docs" gives
            // "Docs", then "Docs" plus "2020" gives "Docs\2020".
            GoogleDriveItem item = (from x in _currentList where x.Name == folderName select x).FirstOrDefault();
            if (item != null)
            {
                _currentFolder = _currentFolder + (_currentFolder != "" ? "\\" : "") + item.Name;
                _currentFolderID = item.InternalID;
                _parentId = item.ParentID;
                return true;
            }
           
            return false;
        }
        /// <summary>
        /// The argument is passed to the client as the Drive item ID, not as a path.
        /// </summary>
        public override bool DeleteFolder(string folderName)
        {
            var res = _client.DeleteItem(folderName).Result;
            return res.Result == OperationResult.Done;
        }
        /// <summary>
        /// Supports one segment, created in the current folder, or a backslash path whose parent is
        /// found by FullPath in _currentList. Success adds the new folder to _currentList with its
        /// FullPath, so nested paths work step by step: after CreateFolder("A"), "A\\B" finds "A"
        /// by FullPath and creates "B" under A's ID with FullPath "A\\B".
        /// </summary>
        public override bool CreateFolder(string createFolder,string inFolder)
        {
            char[] splitter = { '\\'};
            string[] fldrs = createFolder.Split(splitter,StringSplitOptions.RemoveEmptyEntries);
            string parentId = "";            
            string newName = "";

            string fullNamePath = "";

            if (fldrs.Count() > 1)
            {
                newName = fldrs[fldrs.Length - 1];        
                List<string> tmpFldrs = fldrs.ToList();
                tmpFldrs.RemoveAt(tmpFldrs.Count-1);
                string fullPath = String.Join("\\",tmpFldrs.ToArray());
                while (fullPath.StartsWith("\\"))
                    fullPath = fullPath.Remove(0,1);
                
                var parent = (from x in _currentList where x.FullPath == fullPath select x).FirstOrDefault();

                if (parent != null)
                {
                    // The parent's children are listed so an existing folder of the same path can
                    // be detected. That folder is added to _currentList so later nested calls can
                    // find it, and the method reports false because nothing was created.
                    GetFilesArgs args = _client.GetFilesAsync(parent.InternalID,false).Result;
                    if (args.Result == OperationResult.Done)
                    {
                        var prevExists = (from x in args.Files where x.FullPath == fullPath + "\\" + newName select x).FirstOrDefault();
                        if (prevExists != null)
                        {
                            prevExists.FullPath = parent.FullPath + "\\" + newName;
                            _currentList.Add(prevExists);
                            return false;
                        }
                    }
                    
                    parentId = parent.InternalID;
                    fullNamePath = parent.FullPath + "\\" + newName;
                }
            }
            else
            {
                // A single name is refused when the last listing already holds an item with that
                // FullPath.
                var prevExists = (from x in _currentList where x.FullPath == createFolder select x).FirstOrDefault();
                if (prevExists == null)
                {
                    parentId = _currentFolderID;
                    newName = createFolder;
                    fullNamePath = createFolder;
                }
                else
                    return false;
            }

            GoogleDriveItem newFolder = _client.CreateFolder(newName, parentId).Result;            
            if (newFolder != null)
            {                
                newFolder.FullPath = fullNamePath;                
                _currentList.Add(newFolder);
            }
            // True only when the client returned the created folder.
            return (newFolder == null ? false : true);
        }
        public override bool IsConnected()
        {
            // Checks only that a token is loaded, not that it is still valid.
            return _client.UserToken != null;
        }
        /// <summary>
        /// Answers only from the last listing, by exact name, so it holds for the current folder
        /// only.
        /// </summary>
        public override bool DirectoryExists(string folderName)
        {
            return _currentList == null ? false : _currentList.Exists(x => x.Name == folderName && x.IsFolder) ;
        }
        public override bool FileExists(string fileName)
        {
            return _currentList != null && (from x in _currentList where x.Name == fileName && !x.IsFolder select x).Count() > 0;
        }
        /// <summary>
        /// Resolves the target folder the same way CreateFolder does: the last backslash segment is
        /// the file name and the rest is looked up by FullPath in _currentList. A single name
        /// uploads into the current folder. Success means the client returned the uploaded item.
        /// </summary>
        public override Task<bool> UploadFileStream(string fileName,System.IO.Stream fileStream,long streamLenght,IProgress<int> progressReporter,CancellationTokenSource _cancelProcess)
        {            
            return Task.Run(async () =>
            {
                string parentId = "";
                string newName = "";

                char[] splitter = { '\\' };
                string[] fldrs = fileName.Split(splitter, StringSplitOptions.RemoveEmptyEntries);

                if (fldrs.Count() > 1)
                {
                    newName = fldrs[fldrs.Length - 1];
                    List<string> tmpFldrs = fldrs.ToList();
                    tmpFldrs.RemoveAt(tmpFldrs.Count - 1);
                    string fullPath = String.Join("\\", tmpFldrs.ToArray());
                    while (fullPath.StartsWith("\\"))
                        fullPath = fullPath.Remove(0, 1);

                    var parent = (from x in _currentList where x.FullPath == fullPath select x).FirstOrDefault();

                    if (parent != null)
                    {
                        parentId = parent.InternalID;
                    }
                }
                else
                {
                    parentId = _currentFolderID;
                    newName = fileName;
                }

                GoogleDriveItem item = await _client.UploadStreamAsync(newName,parentId,fileStream,streamLenght,progressReporter,_cancelProcess);
                return item != null;
            });
        }
        public override FileSystemItem GetFile(String fileName)
        {
            throw new NotSupportedException();
        }
        public override FileSystemItem GetFolder(String folderName)
        {
            throw new NotSupportedException();
        }
        public override System.IO.Stream CreateFile(String fileName)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// fileName is used as the Drive item ID, as OpenRead passes NativeID. Mode and access are
        /// not used. Null is returned when the download does not finish as Done.
        /// </summary>
        public override System.IO.Stream OpenFile(string fileName,System.IO.FileMode mode,System.IO.FileAccess access)
        {
            DownloadFileArgs args = _client.DownloadFileAsync(fileName,false,false).Result;
            
            if (args.Result == OperationResult.Done)
            {            
                return args.FileStream;
            }

            return null;
        }
        public override Task<System.IO.Stream> OpenRead(FileSystemItem file)
        {
            
            return Task.Run<System.IO.Stream>(() =>
            {
                var res = OpenFile(file.NativeID, FileMode.Open, FileAccess.Read);
                if (res != null)
                {
                    // The wrapper gets the size from the listing, not from the downloaded stream.
                    return new ReadOnlyStream(res, file.FileSize);
                }
                return null;
            });
        }

        /// <summary>
        /// Downloads the thumbnail address stored on the item from GetItems, with the final client
        /// flag set to true. The wrapper gets the size reported by the download.
        /// </summary>
        public override Task<Stream> OpenThumbnail(FileSystemItem file)
        {
            return Task.Run<Stream>(async () =>
            {
                DownloadFileArgs args = await _client.DownloadFileAsync(file.Thumbnail, false, true);
                if (args.Result == OperationResult.Done)
                {
                    return new ReadOnlyStream(args.FileStream, args.FileSize);
                }
                return null;
            });
        }
        public override Task<Stream> OpenFullImage(FileSystemItem file)
        {
            return OpenRead(file);
        }
        /// <summary>
        /// Like DeleteFolder, the name is sent to the client as an item ID.
        /// </summary>
        public override bool DeleteFile(String fileName)
        {
            var res = _client.DeleteItem(fileName).Result;
            return res.Result == OperationResult.Done;
        }
        public override Task<bool> DeleteFileItem(FileSystemItem file)
        {
            return Task.Run<bool>(() =>
            {
                var res = _client.DeleteItem(file.NativeID).Result;
                return res.Result == OperationResult.Done;
            });
        }
        /// <summary>
        /// Compares display paths by prefix only, with no separator check, so "Doc" also matches a
        /// current folder "Docs".
        /// </summary>
        public override Task<bool> IsSubfolder(FileSystemItem file)
        {
            return Task.Run(() =>
            {
                return _currentFolder.StartsWith(file.FullPath);
            });
        }
        /// <summary>
        /// True when the item's Path, which GetItems sets to the display path at listing time,
        /// equals the current display path.
        /// </summary>
        public override Task<bool> IsSameFolder(FileSystemItem file)
        {
            return Task.Run(() =>
            {
                return _currentFolder == file.Path;
            });
        }
        public override Task<string> ShareItem(FileSystemItem file)
        {
            throw new NotSupportedException();
        }
        public override Task<bool> StopShareItem(FileSystemItem file)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Rename, RenameFile and MoveItem all send one MoveFile call with the current folder ID.
        /// They differ only in whether the source is a raw ID or an item's NativeID.
        /// </summary>
        public override bool Rename(String fromName, String toName)
        {
            DefaultOperationArgs res = _client.MoveFile(fromName, toName, _currentFolderID).Result;

            return res.Result == OperationResult.Done;
        }
        public override bool RenameFile(FileSystemItem file, String toName)
        {
            DefaultOperationArgs res = _client.MoveFile(file.NativeID, toName, _currentFolderID).Result;

            return res.Result == OperationResult.Done;
        }
        public override bool MoveItem(FileSystemItem file, String toName)
        {
            DefaultOperationArgs res = _client.MoveFile(file.NativeID, toName, _currentFolderID).Result;

            return res.Result == OperationResult.Done;
        }
        /// <summary>
        /// Copies into the current folder by the item's NativeID and reports only whether the
        /// client call was Done.
        /// </summary>
        public override bool CopyItem(FileSystemItem file, String toName)
        {
            DefaultOperationArgs res = _client.CopyFile(file.NativeID, file.Name, _currentFolderID).Result;
            return res.Result == OperationResult.Done;
        }
        public override bool CanCopyItem(FileSystemItem file)
        {
            return true;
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

        /// <summary>
        /// Matches CreateFile, which throws NotSupportedException. New files go through
        /// UploadFileStream instead.
        /// </summary>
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

        /// <summary>
        /// Matches ShareItem and StopShareItem, which both throw.
        /// </summary>
        public override bool CanShare
        {
            get { return false; }
        }

        public override bool CanGetDirectLink
        {
            get { return true; }
        }

        /// <summary>
        /// Also true before the first listing, while both IDs are unset and the display path is
        /// still "".
        /// </summary>
        public override bool IsRootFolder
        {
            get
            {
                return _currentFolderID == _rootFolderID || _currentFolder == "";
            }
        }

        public override FileSystemStorageTypes StorageType
        {
            get { return FileSystemStorageTypes.fstNetwork; }
        }

        /// <summary>
        /// Builds a fresh client from the stored credentials with the same UniqueID. Token, listing
        /// and navigation state are not copied, but loading from the same UniqueID-based file
        /// restores the token.
        /// </summary>
        public override BaseFileSystemProvider Clone()
        {
            return new GoogleDriveProvider(_clientId, _clientSecret, _account, UniqueID);
        }

        public override void CancelOperation()
        {
            _client.CancelOperation();
        }

        public override AllProviders TypeID
        {
            get { return AllProviders.GoogleDrive; }
        }

        public override bool CanDeleteSharedLink
        {
            get { return false; }
        }

        public override Task<string> GetDirectLink(FileSystemItem file)
        {            
            return _client.GetDownloadUrl(file.NativeID);            
        }

        /// <summary>
        /// FileMode.Create replaces any earlier file of that name, so each token change overwrites
        /// the previous state.
        /// </summary>
        public override void SaveToFile(string fileName)
        {
            using (var isf = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (IsolatedStorageFileStream fs = isf.OpenFile(fileName, FileMode.Create))
                {
                    SaveToStream(fs);
                }
            }
        }

        /// <summary>
        /// FileMode.Open throws when the file does not exist. Loading also hooks the token-change
        /// handler, so saving starts only after a load.
        /// </summary>
        public override void LoadFromFile(string fileName)
        {
            using (var isf = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (IsolatedStorageFileStream fs = isf.OpenFile(fileName, FileMode.Open))
                {
                    LoadFromStream(fs);
                }
            }
        }

        /// <summary>
        /// Adds the client's authorization header so callers can make their own HTTP requests with
        /// the current token.
        /// </summary>
        public override void SetAuthHeaders(System.Net.HttpWebRequest request)
        {
            _client.AddAuthHeader(request);
        }

        /// <summary>
        /// Always reports that nothing was updated.
        /// </summary>
        public override bool UpdateFileAttributes(FileSystemItem file)
        {
            return false;
        }        
    }
}
