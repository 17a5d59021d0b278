/*
 * Presents a pool of named storage providers as one file system: its top level lists one folder
 * per provider, and once a provider is entered most calls are forwarded to it. Three pieces of
 * state drive it: the _providers dictionary keyed by provider name, the selected _currentProvider,
 * and _currentFolder, which ChangeFolder updates along with the selection so the shown path starts
 * with the provider's name. Incoming paths pass through splitPath, which separates a leading
 * provider name from the path inside that provider. A path that names a pooled provider goes to
 * that provider, and a relative path goes to the selected one. Moving into nested folders goes
 * through enterPath, and Rename falls back to a stream copy plus delete when source and target sit
 * in different providers; with nothing selected, capability checks report false and most forwarded
 * calls return false, null, an empty list or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading.Tasks;
using System.Threading;
using System.Net;

namespace WPTcpConnections.FileSystemProviders.MultiStorage
{
    /// <summary>
    /// The pool itself stores no files: at any moment, what it can do is what the selected provider
    /// can do, as the capability properties below show.
    /// </summary>
    public class MultiStorageProvider : BaseFileSystemProvider, IFileArchiver
    {
        /// <summary>
        /// The storage providers
        /// </summary>
        public Dictionary<string, BaseFileSystemProvider> _providers = new Dictionary<string, BaseFileSystemProvider>();

        /// <summary>
        /// Current selected provider within the pool of storage providers with combined name as prefix of the current path
        /// </summary>
        private BaseFileSystemProvider _currentProvider = null;

        /// <summary>
        /// The current folder with current provider as first path component
        /// </summary>
        private string _currentFolder = "\\";

        /// <summary>
        /// The display name of this storage pool
        /// </summary>
        private string _name = "";

        /// <summary>
        /// The account name of the provider. This is the display name.
        /// </summary>
        private string _account = "";

        /// <summary>
        /// Initializes a new instance of the <see cref="MultiStorageProvider"/> class.
        /// </summary>
        /// <param name="guid">The unique ID.</param>
        public MultiStorageProvider(Guid guid)
            : base(guid)
        {
            // The default display name; setting Account later replaces it.
            Name = "Multi Storage";
        }

        public override AllProviders TypeID
        {
            get { return AllProviders.MultiStorageProvder;}
        }

        public override void Unlink()
        {
            
        }

        public override string Account
        {
            get
            {
                return _account;
            }
            set
            {
                _account = value;
                // The display name tracks the account, so Name and Account read the same after an
                // assignment here.
                Name = _account;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance can read files.
        /// </summary>
        public override bool CanReadFiles
        {
            get
            {
                // With nothing selected, the top-level list holds only provider folders, so no
                // file can be read.
                if (_currentProvider == null)
                    return false;

                return _currentProvider.CanReadFiles;
            }
        }

        /// <summary>
        /// Adds the provider.
        /// </summary>
        /// <param name="provider">The provider.</param>
        public void AddProvider(BaseFileSystemProvider provider)
        {
            try
            {
                // Dictionary.Add throws on a repeated name, and a null provider throws when its
                // Name is read. The catch drops either, so a second provider with an existing name
                // is ignored and the first one stays.
                _providers.Add(provider.Name, provider);
            }
            catch
            {
            }

            // Every add returns the pool to its top level: the selected provider, if any, is sent
            // back to its root and the selection is cleared. The next listing then shows the new
            // provider among the others.
            ChangeFolder(@"\");
        }

        /// <summary>
        /// Gets the provider.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>BaseFileSystemProvider.</returns>
        public BaseFileSystemProvider GetProvider(string name)
        {
            // Unknown names give null rather than throwing, unlike the direct indexer used in
            // ChangeFolder and GetItems.
            if (_providers.ContainsKey(name))
                return _providers[name];

            return null;
        }

        /// <summary>
        /// True while a pooled provider is selected: the listed items then come from it, and each
        /// names it in FileSystemItem.MultiSourceName.
        /// </summary>
        public bool MultiSourceMode
        {
            get { return _currentProvider != null; }
        }

        /// <summary>
        /// The pooled provider of that name (as GetProvider finds it), handed out with its file
        /// handler.
        /// </summary>
        public IFileSystemProvider GetObjectProviderFromSource(string source)
        {
            // GetProvider returns null for an unknown source, and that null is what gets wrapped.
            return new SourceFileHandler(GetProvider(source));
        }

        /// <summary>
        /// Gets the current provider.
        /// </summary>
        /// <value>The current provider.</value>
        public BaseFileSystemProvider CurrentProvider
        {
            get { return _currentProvider; }
        }

        /// <summary>
        /// The provider whose storage holds the files of the current folder.
        /// </summary>
        public BaseFileSystemProvider Storage
        {
            // Returns the same object as CurrentProvider, which is null while the provider list is
            // shown.
            get { return _currentProvider; }
        }

        /// <summary>
        /// Gets the display name of this storage pool.
        /// </summary>
        /// <value>The display name.</value>
        public override string Name
        {
            get
            {
                return _name;
            }

            protected set
            {
                _name = value;
            }
        }

        /// <summary>
        /// Gets the current folder.
        /// </summary>
        /// <value>The current folder.</value>
        public override string CurrentFolder
        {
            get
            {
                return _currentFolder;
            }
        }

        /// <summary>
        /// Gets the items in this folder
        /// </summary>
        /// <param name="isRefresh">if set to <c>true</c> [is refresh].</param>
        /// <returns>Task&lt;List&lt;FileSystemItem&gt;&gt;.</returns>
        public override Task<List<FileSystemItem>> GetItems(bool isRefresh)
        {
            // An empty folder name means the current folder; the two-argument overload resolves it
            // either to the provider list or to the selected provider's listing.
            return GetItems("", isRefresh);
        }

        public BaseFileSystemProvider GetFirstPhysicalStorage()
        {
            // Picks, in the dictionary's enumeration order, the first provider that is physical
            // storage and currently allows creating files. Returns null when none qualifies or the
            // pool is empty.
            return _providers.Values.Where(x => x.StorageType == FileSystemStorageTypes.fstPhysical && x.CanCreateFiles).FirstOrDefault();
        }

        public bool HasProvider(string name)
        {
            return _providers.ContainsKey(name);
        }

        public void RemoveProvider(string name)
        {
            // Unknown names are a no-op. When the removed provider is the selected one, the pool
            // first drops back to its top level, so no later call forwards to a provider that is
            // no longer pooled. The removed provider's own folder is not reset.
            if (HasProvider(name))
            {
                if (_currentProvider != null)
                {
                    if (_currentProvider.Name == name)
                    {
                        _currentProvider = null;
                        _currentFolder = "\\";
                    }
                }

                _providers.Remove(name);
            }
        }

        /// <summary>
        /// Gets the items in this folder
        /// </summary>
        /// <param name="folderName">Foldername to get from</param>
        /// <param name="isRefresh">if set to <c>true</c> [is refresh].</param>
        /// <returns>List of FileItem</returns>
        public override Task<List<FileSystemItem>> GetItems(string folderName, bool isRefresh)
        {
            // The work runs on a thread-pool task. Any exception, from the checks or from a
            // provider's listing, is swallowed and the list held at that moment is returned. That
            // is the empty list unless a provider's result had already been assigned.
            return Task.Run<List<FileSystemItem>>(async () =>
            {
                List<FileSystemItem> fileSystemItems = new List<FileSystemItem>();

                try
                {
                    if (folderName == null || folderName == "" || folderName == @"\")
                    {
                        // At the root (or asked for "\") the listing is made up here, one folder per
                        // provider sorted by name; the providers' own contents are not read.
                        if (_currentFolder == "/" || _currentFolder == "\\" || folderName == @"\")
                        {
                            foreach (BaseFileSystemProvider prov in _providers.Values.OrderBy(x => x.Name).Select(x => x))
                            {
                                // Each entry is a folder owned by this pool, not by the provider,
                                // carrying the provider's name and an empty last argument;
                                // entering it goes through ChangeFolder's bare-name branch.
                                fileSystemItems.Add(new FileSystemItem(this, FileSystemItemType.fsiFolder, prov.Name, ""));
                            }

                            return fileSystemItems;
                        }
                    }

                    // An empty name inside a provider lists that provider's current folder.
                    if ((folderName == null || folderName == "") && _currentProvider != null)
                    {
                        fileSystemItems = await _currentProvider.GetItems("", isRefresh);

                        // IsRootFolder here is the provider's own. At the provider's top there is
                        // no parent inside it, so a pool-owned .. entry is appended unless the
                        // provider already lists one, and ChangeFolder with .. then returns to the
                        // provider list.
                        if (_currentProvider.IsRootFolder)
                        {
                            if (fileSystemItems.Where(x => x.Name == "..").Count() == 0)
                            {
                                fileSystemItems.Add(new FileSystemItem(this, FileSystemItemType.fsiFolder, "..", _currentProvider.Name));
                            }
                        }
                    }
                    else
                    {
                        // At the root a relative path starts with a provider's name.
                        Tuple<string, string> path = splitPath(_currentFolder == @"\" ? @"\" + folderName : folderName);

                        // Example at the top level: folderName Phone becomes \Phone, which splits
                        // to (Phone, \), so Phone's root is listed. Inside a provider, a plain
                        // name such as Music splits to (empty, Music) and the selected provider
                        // lists it. An absolute path whose first component is not pooled splits to
                        // two empty strings. It then lists the selected provider's current folder,
                        // or gives an empty list at the top level.
                        BaseFileSystemProvider prov = _currentProvider;
                        // A name with one component and a trailing separator, such as Music\
                        // inside a provider, splits to (Music, empty). If Music is not a pooled
                        // provider, the dictionary lookup throws and the catch returns an empty
                        // list.
                        if (path.Item1 != "")
                        {
                            // An explicit provider name lists that provider; the selection and
                            // _currentFolder stay as they are.
                            prov = _providers[path.Item1];
                        }

                        if (prov != null)
                        {
                            fileSystemItems = await prov.GetItems(path.Item2, isRefresh);
                        }
                    }
                }
                catch
                {
                }

                return fileSystemItems;
            });
        }

        /// <summary>
        /// Splits the path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>Tuple&lt;System.StringSystem.String&gt;.</returns>
        private Tuple<string, string> splitPath(string path)
        {
            // Returns (provider name, path inside it) after turning / into \. A path starting with
            // \ whose first component is pooled gives (name, \rest); for example,
            // \Phone\Music\a.mp3 gives (Phone, \Music\a.mp3). One starting with \ but naming no
            // provider gives (empty, empty), and a path without any separator gives (empty, path).
            string providerName = "";
            string providerPath = "";

            string tmpPath = path.Replace('/', '\\');

            string[] pathItems = tmpPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

            if (tmpPath.Contains(@"\"))
            {
                if (tmpPath.StartsWith(@"\"))
                {
                    // For the input "\" alone, pathItems is empty and the result is ("", "").
                    if (pathItems.Length > 0 && _providers.ContainsKey(pathItems[0]))
                    {
                        // The inner path keeps a leading backslash, so \Phone alone gives (Phone,
                        // \), never an empty inner path.
                        providerName = pathItems[0];
                        providerPath = @"\" + string.Join(@"\", pathItems.Skip(1));
                    }
                }
                else if (_currentProvider == null && _providers.ContainsKey(pathItems[0]))
                {
                    // With nothing selected, a relative path may also start with a provider's
                    // name: Phone\Music gives (Phone, \Music).
                    providerName = pathItems[0];
                    providerPath = @"\" + string.Join("\\", pathItems.Skip(1));
                }
                else if (pathItems.Count() > 1)
                {
                    // A relative path with several components otherwise belongs to the selected
                    // provider as written: Music\a.mp3 gives (empty, Music\a.mp3). This also
                    // catches an unknown first name at the top level.
                    providerPath = tmpPath;
                }
                else
                {
                    // A single component followed by a separator, such as Cloud\, is taken as a
                    // provider name with an empty inner path. It is not checked against _providers
                    // here; DirectoryExists tests it with ContainsKey.
                    providerName = pathItems[0];
                }
            }
            else
            {
                // No separator: a bare file or folder name relative to the current location.
                providerPath = tmpPath;
            }

            return new Tuple<string, string>(providerName, providerPath);
        }

        /// <summary>
        /// Cuts the provider chunk.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>System.String.</returns>
        private string cutProvider(string path)
        {
            // Strips the first path component: \Phone\Music\a.txt becomes Music\a.txt with no
            // leading backslash, and \Phone alone becomes an empty string. A path that does not
            // start with a separator, or a lone backslash, comes back as a single backslash.
            string tmpPath = path.Replace("/", @"\");

            string s = @"\";

            if (tmpPath.StartsWith(@"\"))
            {
                string[] arParts = tmpPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                if (arParts.Count() > 0)
                {
                    s = String.Join(@"\", arParts.Skip(1));
                }
            }
            return s;
        }

        /// <summary>
        /// Gets the name of the provider.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>System.String.</returns>
        private string getProviderName(string path)
        {
            // Returns the first non-empty component when the path has a separator, so \Phone\Music
            // and Phone\Music both give Phone, and a lone backslash gives an empty string. A path
            // without a separator is returned whole.
            string tmpPath = path.Replace("/", @"\");
            string s = "";

            if (tmpPath.IndexOf('\\') != -1)
            {
                string[] arParts = tmpPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);

                if (arParts.Count() > 0)
                {
                    s = arParts[0];
                }
            }
            else
            {
                s = tmpPath;
            }

            return s;
        }

        /// <summary>
        /// Changes the current folder.
        /// </summary>
        /// <param name="toFolder">To folder.</param>
        /// <returns><c>true</c> if the folder was changed.</returns>
        public override bool ChangeFolder(string toFolder)
        {
            // Only the top-level reset and the catch use this flag; every other branch returns
            // directly. Any exception ends as false, whether it is a KeyNotFoundException from a
            // _providers lookup or one thrown by a provider.
            bool changed = false;

            try
            {
                // Going to the top also sends the selected provider to its own root.
                if (toFolder == "/" || toFolder == "\\")
                {
                    if (_currentProvider != null)
                        _currentProvider.ChangeFolder(@"\");

                    _currentFolder = @"\";
                    _currentProvider = null;
                    changed = true;
                }
                else if (toFolder.StartsWith("/") || toFolder.StartsWith("\\"))
                {
                    // Absolute path: \Phone\Music gives (Phone, \Music). A first component that is
                    // not pooled yields an empty name, so the indexer below throws before
                    // _currentProvider is assigned. The catch then returns false with the
                    // selection untouched.
                    Tuple<string, string> pathParts = splitPath(toFolder);

                    BaseFileSystemProvider oldProv = _currentProvider;
                    _currentProvider = _providers[pathParts.Item1];

                    // enterPath walks from the provider's root. On success, _currentFolder is
                    // rebuilt from the provider's own CurrentFolder, so the stored text follows
                    // whatever form that provider reports.
                    if (enterPath(_currentProvider, pathParts.Item2))
                    {
                        _currentFolder = _currentProvider.Name + @"\" + _currentProvider.CurrentFolder;
                        return true;
                    }
                    else
                    {
                        // As for "..\" paths below, the previous provider is restored.
                        _currentProvider = oldProv;
                        return false;
                    }
                }
                else if (toFolder == "..")
                {
                    // up folder
                    if (_currentProvider != null)
                    {
                        // The provider counts as being at its top for /, \ or an empty
                        // CurrentFolder. Stepping up from there leaves the provider, cancelling
                        // any operation it has running, and shows the provider list again.
                        if (_currentProvider.CurrentFolder == "/" || _currentProvider.CurrentFolder == "\\" || _currentProvider.CurrentFolder == "")
                        {
                            _currentProvider.CancelOperation();
                            _currentFolder = @"\";
                            _currentProvider = null; // down to the provider list
                            return true;
                        }
                        else
                        {
                            // Inside a provider's subfolder the step up is done by the provider
                            // itself. On failure, both the selection and _currentFolder stay as
                            // they were.
                            if (_currentProvider.ChangeFolder(@".."))
                            {
                                _currentFolder = _currentProvider.Name + @"\" + _currentProvider.CurrentFolder;
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // There is no level above the provider list.
                        return false;
                    }
                }
                else if (toFolder.StartsWith(@".."))
                {
                    // up folder from subfolder
                    // make a full path
                    string currentFolderParsed = _currentFolder.Replace("/", "\\");
                    // The current location is turned into a folder URI so that Uri can resolve the
                    // relative path, including several ..\ steps. The leading separator is removed
                    // and a trailing one added; without it, Uri would treat the last component as
                    // a file and resolve against its parent. UnescapeDataString undoes the
                    // percent-encoding Uri applies to characters such as spaces.
                    if (currentFolderParsed.StartsWith("\\"))
                    {
                        currentFolderParsed = currentFolderParsed.Remove(0, 1);
                    }
                    if (!currentFolderParsed.EndsWith("\\"))
                    {
                        currentFolderParsed += "\\";
                    }

                    // make uri
                    Uri currentFolderUri = new Uri("file:///" + currentFolderParsed.Replace(@"\", "/"));

                    // add the relative uri
                    string wpPath = System.Uri.UnescapeDataString(new Uri(currentFolderUri, toFolder.Replace(@"\", "/")).AbsolutePath).Replace("/", @"\");

                    // split the path parts
                    Tuple<string, string> pathParts = splitPath(wpPath);

                    if (pathParts.Item1 != "")
                    {
                        BaseFileSystemProvider oldProv = _currentProvider;
                        _currentProvider = _providers[pathParts.Item1];

                        if (enterPath(_currentProvider, pathParts.Item2))
                        {
                            _currentFolder = _currentProvider.Name + @"\" + _currentProvider.CurrentFolder;
                            return true;
                        }
                        else
                        {
                            _currentProvider = oldProv;
                            return false;
                        }
                    }
                    else
                    {
                        // The resolved path names no pooled provider, so the pool returns to its
                        // top level and reports success. A resolved path with an unknown first
                        // component, such as \Unknown, ends here in the same way.
                        _currentProvider = null;
                        _currentFolder = @"\";
                        return true;
                    }
                }
                else
                {
                    // Normal subfolder of provider
                    toFolder = toFolder.Replace('/', '\\');
                    // With nothing selected, the name is read relative to the provider list, so
                    // its first component has to be a provider's name.
                    if (_currentProvider == null)
                    {
                        if (toFolder.IndexOf('\\') != -1)
                        {
                            // Phone\Music gives (Phone, \Music), and Cloud\ gives (Cloud, \),
                            // which enterPath treats as the provider's root. Unknown\x gives an
                            // empty provider name, so the change fails. An unpooled X\ splits to
                            // (X, empty), and the lookup below then throws into the catch.
                            Tuple<string, string> pathParts = splitPath(toFolder);

                            if (pathParts.Item1 != "")
                            {
                                _currentProvider = _providers[pathParts.Item1];

                                if (enterPath(_currentProvider, pathParts.Item2))
                                {
                                    _currentFolder = _currentProvider.Name + @"\" + _currentProvider.CurrentFolder;
                                    return true;
                                }
                                else
                                {
                                    // A failed entry here leaves the pool at its top level rather
                                    // than restoring a previous provider, since none was selected
                                    // before.
                                    _currentProvider = null;
                                    _currentFolder = @"\";
                                    return false;
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // A bare name selects the provider of that name; any other bare name,
                            // such as a file name, fails.
                            if (_providers.ContainsKey(toFolder))
                            {
                                _currentProvider = _providers[toFolder];
                                // A provider left in a subfolder by an absolute change starts at
                                // its top again.
                                _currentProvider.ChangeFolder(@"\");
                                // Just the name, with no trailing separator; the ..\ branch above
                                // appends one before building its URI.
                                _currentFolder = _currentProvider.Name;
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }

                    }
                    else
                    {
                        // Inside a provider, a relative name, single or nested, is passed
                        // unchanged to the provider's ChangeFolder rather than walked by
                        // enterPath.
                        if (_currentProvider.ChangeFolder(toFolder))
                        {
                            _currentFolder = _currentProvider.Name + @"\" + _currentProvider.CurrentFolder;
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            catch
            {
                changed = false;
            }

            return changed;
        }

        /// <summary>
        /// Enters a path inside prov from its root one folder name at a time, each after a listing:
        /// the form every provider's ChangeFolder takes (cloud providers match bare names or ids).
        /// If a name is not found, prov goes back to the folder it was in.
        /// </summary>
        private bool enterPath(BaseFileSystemProvider prov, string path)
        {
            string oldFolder = prov.CurrentFolder;
            // If the provider cannot reach its root, false is returned before any listing or step
            // is tried.
            if (!prov.ChangeFolder(@"\"))
                return false;

            foreach (string name in path.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Wait blocks the calling thread, so ChangeFolder stays synchronous even though
                // listings are tasks. An exception in the listing surfaces as AggregateException,
                // which ChangeFolder's catch turns into false.
                prov.GetItems(false).Wait();
                if (!prov.ChangeFolder(name))
                {
                    // The way back uses this same method: oldFolder is split on backslashes and
                    // each level is listed again. The result of that return is ignored, and false
                    // is reported either way.
                    enterPath(prov, oldFolder);
                    return false;
                }
            }

            // An empty or separator-only path succeeds after just the move to the root.
            return true;
        }

        private string NormalizePath(string path, BaseFileSystemProvider prov)
        {
            // Makes a path absolute inside prov by prefixing a relative name with a backslash, the
            // provider's CurrentFolder and another backslash. Example: a.txt with CurrentFolder
            // Music gives \Music\a.txt. Inner paths from splitPath that come with a provider name
            // already start with a backslash, so they come back unchanged.
            string norm = path.Replace("/", "\\");

            if (!norm.StartsWith("\\"))
            {
                norm = @"\" + prov.CurrentFolder + @"\" + norm;
            }

            return norm;
        }

        public override bool DeleteFolder(string folderName)
        {
            // The same dispatch recurs in the operations below. A path naming a pooled provider,
            // such as \Phone\Old, sends its inner path to that provider whatever is selected, and
            // a relative path goes unchanged to the selected provider. Anything else gives false
            // here, including an absolute path with an unknown first component, which splits to
            // two empty strings.
            Tuple<string, string> pathParts = splitPath(folderName);

            // full address passed?
            if (pathParts.Item1 != "" && pathParts.Item2 != "")
            {
                if (_providers.ContainsKey(pathParts.Item1))
                {
                    // The capability is checked on the target provider itself; this pool's
                    // CanDeleteFolders only reflects the selected one.
                    return _providers[pathParts.Item1].CanDeleteFolders ? _providers[pathParts.Item1].DeleteFolder(NormalizePath(pathParts.Item2, _providers[pathParts.Item1])) : false;
                }
                else
                {
                    return false;
                }
            }
            else if (pathParts.Item2 != "" && _currentProvider != null)
            {
                return _currentProvider.CanDeleteFolders ? _currentProvider.DeleteFolder(folderName) : false;
            }
            else
            {
                return false;
            }
        }

        public override bool CreateFolder(string createFolder, string inFolder)
        {
            Tuple<string, string> pathParts = splitPath(createFolder);

            // full path passed?
            if (pathParts.Item1 != "" && pathParts.Item2 != "")
            {
                if (_providers.ContainsKey(pathParts.Item1))
                {
                    return _providers[pathParts.Item1].CanCreateFolders ? _providers[pathParts.Item1].CreateFolder(NormalizePath(pathParts.Item2, _providers[pathParts.Item1]), inFolder) : false;
                }
                else
                {
                    return false;
                }
            }
            else if (pathParts.Item2 != "")
            {
                // With nothing selected there is no folder to create in, so a relative name gives
                // false.
                return _currentProvider != null ? (_currentProvider.CanCreateFolders ? _currentProvider.CreateFolder(createFolder, inFolder) : false) : false;
            }
            else
            {
                return false;
            }
        }

        public override bool DirectoryExists(string folderName)
        {
            Tuple<string, string> pathParts = splitPath(folderName);

            // full path passed?
            if (pathParts.Item1 != "" && pathParts.Item2 != "")
            {
                if (_providers.ContainsKey(pathParts.Item1))
                {
                    // A pooled name with nothing after it, such as \Phone\, reaches the provider
                    // with its root, a single backslash, as the inner path.
                    return _providers[pathParts.Item1].DirectoryExists(NormalizePath(pathParts.Item2, _providers[pathParts.Item1]));
                }
                else
                {
                    return false;
                }
            }
            else if (pathParts.Item2 != "")
            {
                if (_currentProvider != null)
                {
                    return _currentProvider.DirectoryExists(folderName);
                }
                else
                {
                    // At the root a plain name, such as "Phone", is a provider's folder.
                    return _providers.ContainsKey(pathParts.Item2.Replace("/", "").Replace(@"\", ""));
                }
            }
            else
            {
                // Reached when the inner path is empty. \Unknown splits to two empty strings and
                // tests for a provider keyed by an empty name. Cloud\ with a provider selected
                // splits to (Cloud, empty) and reports whether Cloud is pooled.
                return _providers.ContainsKey(pathParts.Item1.Replace("/", "").Replace(@"\", ""));
            }
        }

        public override bool FileExists(string fileName)
        {
            Tuple<string, string> pathParts = splitPath(fileName);

            // full path passed?
            if (pathParts.Item1 != "" && pathParts.Item2 != "")
            {
                if (_providers.ContainsKey(pathParts.Item1))
                {
                    return _providers[pathParts.Item1].FileExists(NormalizePath(pathParts.Item2, _providers[pathParts.Item1]));
                }
                else
                {
                    return false;
                }
            }
            else if (pathParts.Item2 != "")
            {
                return _currentProvider != null ? _currentProvider.FileExists(fileName) : false;
            }
            else
            {
                return false;
            }
        }

        public override FileSystemItem GetFile(string fileName)
        {
            Tuple<string, string> pathParts = splitPath(fileName);

            // full path passed?
            if (pathParts.Item1 != "" && pathParts.Item2 != "")
            {
                if (_providers.ContainsKey(pathParts.Item1))
                {
                    return _providers[pathParts.Item1].GetFile(NormalizePath(pathParts.Item2, _providers[pathParts.Item1]));
                }
                else
                {
                    return null;
                }
            }
            else if (pathParts.Item2 != "")
            {
                return _currentProvider != null ? _currentProvider.GetFile(fileName) : null;
            }
            else
            {
                return null;
            }
        }

        public override FileSystemItem GetFolder(string folderName)
        {
            Tuple<string, string> pathParts = splitPath(folderName);

            // full path passed?
            if (pathParts.Item1 != "" && pathParts.Item2 != "")
            {
                if (_providers.ContainsKey(pathParts.Item1))
                {
                    return _providers[pathParts.Item1].GetFolder(NormalizePath(pathParts.Item2, _providers[pathParts.Item1]));
                }
                else
                {
                    return null;
                }
            }
            else if (pathParts.Item2 != "")
            {
                return _currentProvider != null ? _currentProvider.GetFolder(folderName) : null;
            }
            else
            {
                return null;
            }
        }

        public override Stream CreateFile(string fileName)
        {
            Tuple<string, string> pathParts = splitPath(fileName);

            // full path passed?
            if (pathParts.Item1 != "" && pathParts.Item2 != "")
            {
                // Creation needs CanCreateFiles on the provider that will hold the file; otherwise
                // null is returned instead of a stream.
                if (_providers.ContainsKey(pathParts.Item1) && _providers[pathParts.Item1].CanCreateFiles)
                {
                        return _providers[pathParts.Item1].CreateFile(NormalizePath(pathParts.Item2, _providers[pathParts.Item1]));
                }
                else
                {
                    return null;
                }
            }
            else if (pathParts.Item2 != "")
            {
                return _currentProvider != null && _currentProvider.CanCreateFiles ? _currentProvider.CreateFile(fileName) : null;
            }
            else
            {
                return null;
            }
        }

        public override Stream OpenFile(string fileName, FileMode mode, FileAccess access)
        {
            Tuple<string, string> pathParts = splitPath(fileName);

            // full path passed?
            if (pathParts.Item1 != "" && pathParts.Item2 != "")
            {
                if (_providers.ContainsKey(pathParts.Item1))
                {
                    // Opening an existing file is allowed on any provider, while every other
                    // FileMode, such as Create or Append, needs CanCreateFiles. A refused or
                    // unknown target returns null.
                    if (mode == FileMode.Open || _providers[pathParts.Item1].CanCreateFiles == true)
                    {
                        return _providers[pathParts.Item1].OpenFile(NormalizePath(pathParts.Item2, _providers[pathParts.Item1]), mode, access);
                    }
                }
                
                return null;
            }
            else if (pathParts.Item2 != "")
            {
                if (_currentProvider != null)
                {
                    if (mode == FileMode.Open || _currentProvider.CanCreateFiles == true)
                    {
                        return _currentProvider.OpenFile(fileName, mode, access);
                    }
                }

                return null;
            }
            else
            {
                return null;
            }
            
        }


        public override bool DeleteFile(string fileName)
        {
            Tuple<string, string> pathParts = splitPath(fileName);

            // full path passed?
            if (pathParts.Item1 != "" && pathParts.Item2 != "")
            {
                if (_providers.ContainsKey(pathParts.Item1))
                {
                    return _providers[pathParts.Item1].CanDeleteFiles ? _providers[pathParts.Item1].DeleteFile(NormalizePath(pathParts.Item2, _providers[pathParts.Item1])) : false;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // Unlike the other operations, every path that does not split into both a provider
                // name and an inner path goes unchanged to the selected provider, even one that
                // splits to two empty strings.
                return _currentProvider != null ? _currentProvider.CanDeleteFiles ? _currentProvider.DeleteFile(fileName) : false : false;
            }
        }

        public override bool Rename(string fromName, string toName)
        {
            // Two strategies are used. When both names resolve to the same provider, that provider
            // renames the item. Otherwise the item is moved by copying streams into the provider
            // named by toName and then deleting the source.
            Tuple<string, string> pathPartsFrom = splitPath(fromName);
            Tuple<string, string> pathPartsTo = splitPath(toName);

            // both names without provider path?
            if (pathPartsFrom.Item1 == "" && pathPartsTo.Item1 == "" || pathPartsFrom.Item1 == pathPartsTo.Item1 || pathPartsFrom.Item1 == "" && _currentProvider != null && _currentProvider.Name == pathPartsTo.Item1 ||  pathPartsTo.Item1 == "" && _currentProvider != null && _currentProvider.Name == pathPartsFrom.Item1)
            {
                // rename files inside the current provider with normal names
                if (pathPartsFrom.Item2 != "" && pathPartsTo.Item2 != "")
                {
                    // The current provider is used unless both names explicitly point at a
                    // different provider.
                    if (_currentProvider != null && (pathPartsFrom.Item1 == "" || pathPartsFrom.Item1 == _currentProvider.Name))
                    {
                        // Both names are made absolute in the selected provider. With it at Music,
                        // Rename(a.txt, b.txt) becomes \Music\a.txt to \Music\b.txt.
                        if (_currentProvider.CanRename)
                        {
                            return _currentProvider.Rename(NormalizePath(pathPartsFrom.Item2, _currentProvider), NormalizePath(pathPartsTo.Item2, _currentProvider));
                        }
                    }
                    else if (_providers.ContainsKey(pathPartsFrom.Item1) && _providers[pathPartsFrom.Item1].CanRename)
                    {
                        // Both names carry the same pooled provider, for example \Cloud\a to
                        // \Cloud\b, and that provider does the rename.
                        return _providers[pathPartsFrom.Item1].Rename(NormalizePath(pathPartsFrom.Item2, _providers[pathPartsFrom.Item1]), NormalizePath(pathPartsTo.Item2, _providers[pathPartsFrom.Item1]));
                    }

                    // A provider that cannot rename gives false here without trying a move.
                    return false;
                }
            }

            // Reached when the names point at different providers, or when either inner path is
            // empty. The source is the named provider or, for a relative name, the selected one.
            if (pathPartsFrom.Item1 == "" && _currentProvider != null || pathPartsFrom.Item1 != "" && _providers.ContainsKey(pathPartsFrom.Item1))
            {
                // move the file from the current directory to the new directory (even with another provider)
                if (pathPartsTo.Item1 != "" && _providers.ContainsKey(pathPartsTo.Item1) && _providers[pathPartsTo.Item1].CanCreateFiles)
                {
                    try
                    {
                        // Example: with Phone selected at Music, Rename(a.mp3,
                        // \Cloud\Backup\a.mp3) reads \Music\a.mp3 from Phone and writes
                        // \Backup\a.mp3 to Cloud.
                        BaseFileSystemProvider fromProv = pathPartsFrom.Item1 != "" ? _providers[pathPartsFrom.Item1] : _currentProvider;

                        Stream fromStream = fromProv.OpenFile(NormalizePath(pathPartsFrom.Item2, fromProv), FileMode.Open, FileAccess.Read);
                        if (fromStream != null)
                        {
                            BaseFileSystemProvider toProv = _providers[pathPartsTo.Item1];
                            Stream toStream = toProv.OpenFile(NormalizePath(pathPartsTo.Item2, toProv), FileMode.Create, FileAccess.ReadWrite);
                            if (toStream != null)
                            {
                                // The copy finishes and both streams are closed before the delete,
                                // so the source is removed only after the target was written.
                                fromStream.CopyTo(toStream);
                                toStream.Close();
                                fromStream.Close();
                                // When the source provider cannot delete, the file stays in place
                                // and the call still returns true, leaving a copy rather than a
                                // move. A failed delete is ignored in the same way.
                                if (fromProv.CanDeleteFiles)
                                {
                                    try
                                    {
                                        // delete the old file
                                        fromProv.DeleteFile(NormalizePath(pathPartsFrom.Item2, fromProv));
                                    }
                                    catch 
                                    {
                                    }
                                }
                                    

                                return true;
                            }
                            else
                            {
                                // The target could not be opened, so the source stream is closed
                                // and the method falls through to false.
                                fromStream.Close();
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return false;
        }

        public override bool CanRename
        {
            get
            {
                // This and the capability properties after it mirror the selected provider. Each
                // is false at the top level, where only provider folders are shown.
                return _currentProvider != null ? _currentProvider.CanRename : false;
            }
        }

        public override bool CanCreateFolders
        {
            get
            {
                return _currentProvider != null ? _currentProvider.CanCreateFolders : false;
            }
        }

        public override bool CanDeleteFolders
        {
            get
            {
                return _currentProvider != null ? _currentProvider.CanDeleteFolders : false;
            }
        }

        public override bool CanCreateFiles
        {
            get
            {
                return _currentProvider != null ? _currentProvider.CanCreateFiles : false;
            }
        }

        public override bool CanDeleteFiles
        {
            get
            {
                return _currentProvider != null ? _currentProvider.CanDeleteFiles : false;
            }
        }

        public override BaseFileSystemProvider Clone()
        {
            // Create a MultiStorageProvider to clone

            MultiStorageProvider cloned = new MultiStorageProvider(this.UniqueID);

            // Clone all storage providers  in this MultiStorageProvider
            foreach (BaseFileSystemProvider provider in _providers.Values)
            {
                // AddProvider resets the clone to its top level after each add, so the clone
                // starts at the provider list with the same UniqueID. It keeps the constructor's
                // default name, since Account is not copied.
                cloned.AddProvider(provider.Clone());
            }

            return cloned;
        }

        public override FileSystemStorageTypes StorageType
        {
            get 
            {
                // The pool counts as virtual storage while the provider list is shown.
                if (_currentProvider != null)
                    return _currentProvider.StorageType;

                return FileSystemStorageTypes.fstVirtual;
            }
        }

        public override bool IsRootFolder
        {
            get
            {
                // Only the provider list counts as the pool's root. A provider at its own top,
                // where _currentFolder is its name, is not root here, although that provider's
                // IsRootFolder may be true.
                if (_currentFolder == "/" || _currentFolder == "\\" || _currentFolder == "")
                    return true;

                return false;
            }
        }

        public override bool CanUploadFiles
        {
            get
            {
                if (_currentProvider == null)
                    return false;

                return _currentProvider.CanUploadFiles;
            }
        }

        public override Task<bool> UploadFileStream(string fileName, System.IO.Stream fileStream, long streamLenght, System.IProgress<int> progressReporter, CancellationTokenSource _cancelProcess)
        {
            // A name with a known provider goes, as an absolute path, to that provider.
            Tuple<string, string> pathParts = splitPath(fileName);
            // A split without a provider name falls back to the selected provider, which is null
            // at the top level.
            BaseFileSystemProvider prov = pathParts.Item1 != "" ? _providers[pathParts.Item1] : _currentProvider;

            if (prov != null && prov.CanUploadFiles)
            {
                // Only a name with a provider is passed through NormalizePath; a relative name is
                // passed as given.
                return prov.UploadFileStream(pathParts.Item1 != "" ? NormalizePath(pathParts.Item2, prov) : fileName, fileStream, streamLenght, progressReporter, _cancelProcess);
            }
            else
            {
                // Refusal comes back as a task whose result is false, not as an exception.
                return Task.Run<bool>(() =>
                    {
                        return false;
                    });
            }
        }

        public override void CancelOperation()
        {
            if (_currentProvider != null)
            {
                _currentProvider.CancelOperation();
            }
        }


        public override Task<Stream> OpenRead(FileSystemItem file)
        {
            if (_currentProvider != null)
            {
                return _currentProvider.OpenRead(file);
            }

            // At the top level a completed task holding a null stream is returned.
            return Task.FromResult<Stream>(null);
        }

        public override bool RenameFile(FileSystemItem file, string toName)
        {
            return _currentProvider != null? _currentProvider.RenameFile(file, toName) : false;
        }

        public override Task<bool> DeleteFileItem(FileSystemItem file)
        {
            if (_currentProvider != null)
            {
                return _currentProvider.DeleteFileItem(file);
            }
            else
            {
                return Task.Run<bool>(() =>
                    {
                        return false;
                    });
            }
        }

        public override Task<List<FileSystemItem>> EnumerateAllItems(FileSystemItem folderName, CancellationTokenSource _cancelProcess)
        {
            if (_currentProvider != null)
            {
                return _currentProvider.EnumerateAllItems(folderName, _cancelProcess);
            }
            else
            {
                // At the top level nothing is enumerated; the provider folders are not walked.
                return Task.Run<List<FileSystemItem>>(() =>
                {
                    return new List<FileSystemItem>();
                });
            }
        }

        public override Task<bool> IsSubfolder(FileSystemItem file)
        {
            if (_currentProvider != null)
            {
                return _currentProvider.IsSubfolder(file);
            }
            else
            {
                return Task.Run<bool>(() =>
                {
                    return false;
                });
            }
        }

        public override Task<bool> IsSameFolder(FileSystemItem file)
        {
            if (_currentProvider != null)
            {
                return _currentProvider.IsSameFolder(file);
            }
            else
            {
                return Task.Run<bool>(() =>
                {
                    return false;
                });
            }
        }

        public override bool CanMove
        {
            get { return _currentProvider != null ? _currentProvider.CanMove : false; }
        }

        public override bool MoveItem(FileSystemItem file, string toName)
        {
            return _currentProvider != null ? _currentProvider.MoveItem(file, toName) : false;
        }

        public override bool CopyItem(FileSystemItem file, string toName)
        {
            return _currentProvider != null ? _currentProvider.CopyItem(file, toName) : false;
        }

        public override bool CanCopy
        {
            get { return _currentProvider != null ? _currentProvider.CanCopy : false; }
        }

        public override bool CanCopyItem(FileSystemItem file)
        {
            return _currentProvider != null ? _currentProvider.CanCopyItem(file) : false;
        }

        public override bool CanShare
        {
            get
            {
                return _currentProvider != null ? _currentProvider.CanShare : false;
            }
        }

        public override Task<string> ShareItem(FileSystemItem file)
        {
            throw new NotImplementedException();
        }

        public override Task<bool> StopShareItem(FileSystemItem file)
        {
            throw new NotImplementedException();
        }

        public override Task<Stream> OpenThumbnail(FileSystemItem file)
        {
            throw new NotImplementedException();
        }

        public override Task<Stream> OpenFullImage(FileSystemItem file)
        {
            throw new NotImplementedException();
        }

        public override void LoadFromStream(Stream stream)
        {
            
        }

        public override void SaveToStream(Stream stream)
        {
           
        }

        public override bool IsConnected()
        {
            // The pool reports itself connected regardless of the state of its providers.
            return true;
        }

        public override bool CanDeleteSharedLink
        {
            get
            {
                return _currentProvider != null ? _currentProvider.CanDeleteSharedLink : false;
            }
        }

        public override bool CanGetDirectLink
        {
            get { return _currentProvider != null ? _currentProvider.CanGetDirectLink : false; }
        }

        public override Task<string> GetDirectLink(FileSystemItem file)
        {
            if (_currentProvider != null)
            {
                return _currentProvider.GetDirectLink(file);
            }
            else
            {
                return Task.Run<string>(() =>
                    {
                        return "";
                    });
            }
        }

        public override void SaveToFile(string fileName)
        {
            // Opens the named file in the application's isolated storage with FileMode.Create,
            // replacing any existing content, and hands the stream to SaveToStream. The using
            // blocks dispose both the file and the store.
            using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (IsolatedStorageFileStream file = isoFile.OpenFile(fileName, FileMode.Create))
                {
                    SaveToStream(file);
                }
            }
        }

        public override void LoadFromFile(string fileName)
        {
            using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // FileMode.Open requires the file to exist in isolated storage; a missing file
                // makes the open throw, and the exception reaches the caller.
                using (IsolatedStorageFileStream file = isoFile.OpenFile(fileName, FileMode.Open))
                {
                    LoadFromStream(file);
                }
            }
        }

        public override void SetAuthHeaders(HttpWebRequest request)
        {
            if (_currentProvider != null)
            {
                // Without a selected provider the request is left unchanged.
                _currentProvider.SetAuthHeaders(request);
            }
        }

        /// <summary>
        /// This goes to the item's owning provider, not _currentProvider, so it works for items
        /// listed before the selection changed. The pool's own items (the storages and "..") have
        /// no attributes to save.
        /// </summary>
        public override bool UpdateFileAttributes(FileSystemItem file)
        {
            return file.Owner != this ? file.Owner.UpdateFileAttributes(file) : false;
        }
    }
}
