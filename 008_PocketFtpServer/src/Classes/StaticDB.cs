/*
 * Holds app-wide state in static members and works the storage and music-playback logic on it. On
 * first use the static constructor builds one MultiStorageProvider and registers the built-in
 * storages in it: the isolated-storage "ftp" folder, phone memory and, if present, the SD card. It
 * then adds the cloud accounts listed in allproviders.cfg. AddNewProvider, SaveProviders and
 * DeleteProvider keep that list and each account's own "<id>.cfg" in step with the provider
 * dictionary, which is keyed by provider Name. The playback helpers turn a file or folder path
 * into a playlist for the background audio player, write album art to isolated storage and point
 * the main page at the matching virtual folder.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Threading.Tasks;
using WPTcpConnections.FileSystemProviders.MultiStorage;
using PocketFtpServer.Classes.Downloader;
using PocketFtpServer.Resources;
using PocketFtpServer;
using System.IO.IsolatedStorage;
using WPTcpConnections.FileSystemProviders;
using WPTcpConnections.FileSystemProviders.CopyProvider;
using WPTcpConnections.FileSystemProviders.IsoStorage;
using WPTcpConnections.FileSystemProviders.GoogleDrive;
using WPTcpConnections.FileSystemProviders.Windows;
using WPTcpConnections.FileSystemProviders.Yandex;
using WPTcpConnections.FileSystemProviders.Dropbox;
using System.Windows.Navigation;
using Microsoft.Phone.Info;
using System.IO;
using System.Linq;
using AudioSourcesLib;
using Windows.Storage;
using Id3;
using System.Windows.Resources;
using PocketFtpServer.Classes.WMA;
using Microsoft.Phone.BackgroundAudio;

namespace PocketFtpServer.Classes
{
    /// <summary>
    /// Every member is static, so the whole app shares one instance of each provider, list and
    /// flag.
    /// </summary>
    public static class StaticDB
    {
        /// <summary>
        /// Stays null until the page sets it; changeFolderFromTile and doPlayFolder check for null,
        /// but CopyCutClear does not.
        /// </summary>
        public static MainPage mainPage = null;

        public static bool StopAll = false;
        public static FileItem editItem;
        public static List<FileItem> editItems = new List<FileItem>();
        /// <summary>
        /// Replaced by the value stored in allproviders.cfg when that file is loaded, and written
        /// back unchanged by SaveProviders; keeps 1 when no file exists.
        /// </summary>
        public static int version = 1;
        /// <summary>
        /// Folder inside isolated storage that TempProvider uses as its root.
        /// </summary>
        public static string tmpFolderName = @"ftp\tmp (will be deleted!)";
        /// <summary>
        /// Root of the phone-memory provider; the play helpers cut exactly this many leading
        /// characters from C: paths.
        /// </summary>
        public static string PhoneMemoryPath = @"c:\Data\Users\Public\Pictures";
        public static string albumArt = "album.jpg";
        /// <summary>
        /// Static field initializers run in text order, so this reads the PhoneMemoryPath value set
        /// just above (29 characters).
        /// </summary>
        public static int PhoneMemoryPathLen = PhoneMemoryPath.Length;
        /// <summary>
        /// Set by the static constructor from the device's physical resolution.
        /// </summary>
        public static bool IsBigScreen = false;
        public static string PlayFolderTileFile = "Shared/ShellContent/playFolderTile.png";
        /// <summary>
        /// Same object as Provider, typed as MultiStorageProvider so callers can reach its provider
        /// dictionary.
        /// </summary>
        public static MultiStorageProvider MultiProvider { get; set; }
        public static BaseFileSystemProvider Provider { get; set; }
        public static DownloadService Downloader { get; set; }
        // The file a download dialog or the internal video player opens, and the name its HUD shows
        public static string FileTempPath { get; set; }
        public static string FileTempPathForHUD { get; set; }
        /// <summary>
        /// Backing field for TempProvider; null until its first read.
        /// </summary>
        static BaseFileSystemProvider _tempProvider;
        // The temporary folder (tmpFolderName) as a provider; made on first use
        public static BaseFileSystemProvider TempProvider
        {
            // The first read builds the provider with a fresh Guid, and every later read returns
            // that same instance.
            get { return _tempProvider ?? (_tempProvider = new IsoStorageProvider(tmpFolderName, @"\", Guid.NewGuid())); }
        }

        /// <summary>
        /// Passes the path straight to StorageFile, so it must already be an absolute file-system
        /// path rather than a virtual one like "\SD Card\...".
        /// </summary>
        public static Task<StorageFile> FileFromVirtualToStorage(string path)
        {
            return StorageFile.GetFileFromPathAsync(path);
        }

        /// <summary>
        /// Runs once, before the first use of any StaticDB member. The order matters: MultiProvider
        /// must exist before LoadProviders adds to it, and Application.Current must already be the
        /// App, because its settings are read.
        /// </summary>
        static StaticDB()
        {
            // A new Guid each run identifies the combined provider.
            Provider = new MultiStorageProvider(Guid.NewGuid());
            MultiProvider = Provider as MultiStorageProvider;

            Downloader = new DownloadService();

            LoadProviders();
            object resolution = null;
            // If the device does not report the property, IsBigScreen stays false.
            if (DeviceExtendedProperties.TryGetValue("PhysicalScreenResolution", out resolution))
            {
                try
                {
                    // A 1080x1920 screen gives Height 1920, so IsBigScreen is true; 768x1280 gives
                    // false. If the value is not a Size, the cast throws, the exception is caught
                    // and the flag keeps false.
                    IsBigScreen = ((Size)resolution).Height >= 1920;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Asks the user to name the account and returns a task that completes with true once a
        /// name is accepted, or false if the user cancels. The name is applied through
        /// provider.Account, and provider.Name is then checked against the dictionary keys. For a
        /// provider that is already registered, the dictionary entry is moved to the new key.
        /// </summary>
        public static Task<bool> SetName(string defaultName, BaseFileSystemProvider provider)
        {
            TaskCompletionSource<bool> taskCompl = new TaskCompletionSource<bool>();
            // StartNew with an async lambda finishes its own task at the first await, so the real
            // outcome travels through taskCompl instead.
            Task.Factory.StartNew(async () =>
                                {
                                    string warning = "";
                                    // Both values are kept so a cancel or a clash can restore the
                                    // account, and so the old dictionary key can be removed after
                                    // a rename.
                                    string oldAccount = provider.Account;
                                    string oldName = provider.Name;
                                    // Loops until the user cancels or enters a name that does not
                                    // clash; warning carries the text shown on the next prompt.
                                    while (true)
                                    {
                                        // Shows defaultName as the starting text on every prompt,
                                        // plus the clash warning after a rejected try.
                                        string userName = await MBStatic.ShowAskForText(defaultName, AppResources.txt_Name, AppResources.txt_SetName, warning);
                                        // An empty reply counts as cancel: the old account is
                                        // restored and the task completes with false.
                                        if (userName == "")
                                        {
                                            provider.Account = oldAccount;
                                            taskCompl.SetResult(false);
                                            break;
                                        }
                                        else
                                        {
                                            provider.Account = userName;
                                            // A check is needed if this provider is already
                                            // registered, or if its new name is already a key.
                                            if (
                                                StaticDB.MultiProvider._providers.Where(x => x.Value == provider).Count() > 0 ||
                                                StaticDB.MultiProvider._providers.ContainsKey(provider.Name)
                                                )
                                            {
                                                // The name is accepted when this provider sits in
                                                // the dictionary exactly once and no other provider
                                                // owns the key. Renaming a registered account to its
                                                // current name passes. A provider that is not
                                                // registered yet and whose name is taken matches
                                                // zero entries, so it goes to the rejection branch.
                                                if (StaticDB.MultiProvider._providers.Where(x => x.Value == provider).Count() == 1
                                                    && StaticDB.MultiProvider._providers.Where(x => x.Value != provider && x.Key == provider.Name).Count() == 0)
                                                {

                                                }
                                                else
                                                {
                                                    // The account is put back and the loop prompts
                                                    // again, now showing the "name already in use" text.
                                                    provider.Account = oldAccount;
                                                    warning = AppResources.txt_NameAlreadyInUse;
                                                    continue;
                                                }
                                            }

                                            // Only a registered provider is moved to its new key;
                                            // an unregistered one just keeps the new Account until
                                            // it is added elsewhere, for example through
                                            // AddNewProvider.
                                            if (StaticDB.MultiProvider._providers.Where(x => x.Value == provider).Count() == 1)
                                            {
                                                // Remove before Add, so that keeping the same name
                                                // re-adds the same key without a duplicate-key
                                                // exception.
                                                StaticDB.MultiProvider._providers.Remove(oldName);
                                                StaticDB.MultiProvider._providers.Add(provider.Name, provider);
                                            }

                                            taskCompl.SetResult(true);
                                            break;
                                        }
                                    }
                                });
            return taskCompl.Task;
        }

        /// <summary>
        /// Blocks the calling thread until the external-storage query finishes. It returns true
        /// only when at least one removable device is reported, and false if the query throws.
        /// </summary>
        public static bool HasSDCard()
        {
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            Task.Factory.StartNew(async () =>
            {
                try
                {

                    var removableDevices = await Microsoft.Phone.Storage.ExternalStorage.GetExternalStorageDevicesAsync();
                    completion.SetResult(removableDevices.Count() > 0);

                }
                catch { completion.SetResult(false); }
            });
            return completion.Task.Result;
        }

        /// <summary>
        /// Registers providers in a fixed order: app storage, phone memory, SD card, then saved
        /// accounts. The built-in ones get new Guids on every start. Saved accounts come back with
        /// their stored ids, so their "&lt;id&gt;.cfg" files can be found again.
        /// </summary>
        static void LoadProviders()
        {
            IsoStorageProvider isoProvider = new IsoStorageProvider("ftp", @"\", Guid.NewGuid());
            MultiProvider.AddProvider(isoProvider);

            // The hidden-files setting is read once, here; later changes do not reach providers
            // built now.
            WindowsProvider phoneProvider = new WindowsProvider(PhoneMemoryPath, Guid.NewGuid(), (Application.Current as App).Settings.ShowHiddenFiles);
            MultiProvider.AddProvider(phoneProvider);
            if (HasSDCard())
            {
                // The SD card is mounted as the root of drive D:.
                WindowsProvider sdCardProvider = new WindowsProvider(@"d:\", Guid.NewGuid(), (Application.Current as App).Settings.ShowHiddenFiles);
                MultiProvider.AddProvider(sdCardProvider);
            }

            // Any read error ends loading at that point. Providers added before it stay
            // registered, and the rest of the list is skipped without notice.
            try
            {
                using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (isf.FileExists("allproviders.cfg"))
                    {
                        using (BinaryReader reader = new BinaryReader(isf.OpenFile("allproviders.cfg", FileMode.Open)))
                        {
                            // The reads follow the layout SaveProviders writes: version, count,
                            // then a type id and a unique-id string for each entry.
                            version = reader.ReadInt32();
                            int count = reader.ReadInt32();
                            for (int i = 0; i < count; i++)
                            {
                                int providerType = reader.ReadInt32();
                                string uniqueid = reader.ReadString();
                                // Each account's own settings live in "<uniqueid>.cfg", loaded
                                // inside InsertProvider.
                                InsertProvider((AllProviders)providerType, uniqueid);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the cloud provider named by newProv, with id parsed as its Guid. Types without a
        /// branch here, such as the built-in storages that SaveProviders also lists, leave prov
        /// null and are skipped. A bad Guid or a failure while loading is swallowed, and that one
        /// entry is dropped.
        /// </summary>
        private static void InsertProvider(AllProviders newProv, string id)
        {
            try
            {
                BaseFileSystemProvider prov = null;

                if (newProv == AllProviders.SkyDrive)
                {
                    prov = new SkydriveProvider("YOUR_SKYDRIVE_CLIENT_ID", "YOUR_SKYDRIVE_CLIENT_SECRET", new[] { "wl.signin", "wl.skydrive_update" }, "", "", "", Guid.Parse(id));
                }
                else
                    if (newProv == AllProviders.Dropbox)
                    {
                        prov = new DropboxProvider("YOUR_DROPBOX_APP_KEY", "YOUR_DROPBOX_APP_SECRET", AppResources.txt_Authorizing, "", Guid.Parse(id));
                    }
                    else
                        if (newProv == AllProviders.Box)
                        {
                            prov = new BoxProvider("YOUR_BOX_CLIENT_ID", "YOUR_BOX_CLIENT_SECRET", AppResources.txt_Authorizing, "", Guid.Parse(id));
                        }
                        else
                            if (newProv == AllProviders.YandexDisk)
                            {
                                prov = new YandexProvider("YOUR_YANDEX_CLIENT_ID", "YOUR_YANDEX_CLIENT_SECRET", AppResources.txt_Authorizing, "", Guid.Parse(id));
                            }
                            else
                                if (newProv == AllProviders.GoogleDrive)
                                {
                                    prov = new GoogleDriveProvider("YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com",
                                                           "YOUR_GOOGLE_CLIENT_SECRET", "", Guid.Parse(id));
                                }
                                else
                                    if (newProv == AllProviders.CopyCom)
                                    {
                                        prov = new CopyFileProvider("YOUR_COPY_CONSUMER_KEY", "YOUR_COPY_CONSUMER_SECRET", AppResources.txt_Authorizing, "", Guid.Parse(id));
                                    }

                // prov is null for any type not handled above, and nothing is registered for it.
                if (prov != null)
                {
                    // The saved settings are loaded before registering, so the provider joins the
                    // dictionary with its stored state in place.
                    prov.LoadFromFile(prov.UniqueID.ToString() + ".cfg");
                    MultiProvider.AddProvider(prov);
                }
            }
            catch { }
        }

        /// <summary>
        /// Registers the provider first, then rewrites the whole saved list so it includes the new
        /// one.
        /// </summary>
        internal static void AddNewProvider(BaseFileSystemProvider provider)
        {
            MultiProvider.AddProvider(provider);
            StaticDB.SaveProviders();
        }

        /// <summary>
        /// Rewrites allproviders.cfg from scratch (FileMode.Create truncates it) in the layout
        /// LoadProviders reads back. It also calls SaveToFile on every provider under its own
        /// "&lt;id&gt;.cfg".
        /// </summary>
        public static void SaveProviders()
        {
            using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (BinaryWriter writer = new BinaryWriter(isf.OpenFile("allproviders.cfg", FileMode.Create)))
                {
                    writer.Write(version);
                    // The count written covers every registered provider, built-in ones included,
                    // so the reader sees their type ids too and InsertProvider skips those it does
                    // not recognise.
                    writer.Write(MultiProvider._providers.Count);
                    // Entries are written in the dictionary's enumeration order, and LoadProviders
                    // re-adds them in that order on the next start.
                    foreach (KeyValuePair<string, BaseFileSystemProvider> item in MultiProvider._providers)
                    {
                        writer.Write((int)item.Value.TypeID);
                        writer.Write(item.Value.UniqueID.ToString());
                        // Built-in providers write their per-id files too, although on reload
                        // their ids are new and those files are not read again.
                        item.Value.SaveToFile(item.Value.UniqueID.ToString() + ".cfg");
                    }
                }
            }
        }

        /// <summary>
        /// Removes the provider by its current Name, deletes its settings file and rewrites the
        /// list. A settings file that is missing or cannot be deleted is ignored.
        /// </summary>
        internal static void DeleteProvider(BaseFileSystemProvider baseFileSystemProvider)
        {
            MultiProvider.RemoveProvider(baseFileSystemProvider.Name);
            using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    isf.DeleteFile(baseFileSystemProvider.UniqueID.ToString() + ".cfg");
                }
                catch { }
            }
            SaveProviders();
        }

        /// <summary>
        /// Does nothing without a main page; the file list is reloaded only when MultiProvider
        /// reports that the folder change succeeded.
        /// </summary>
        internal static void changeFolderFromTile(string folder)
        {
            if (mainPage != null)
            {
                if (MultiProvider.ChangeFolder(folder))
                {
                    mainPage.LoadFiles(false);
                }
            }
        }

        /// <summary>
        /// Tag text may carry NUL padding: "Title\0\0" becomes "Title", and null becomes an empty
        /// string, so callers never store null.
        /// </summary>
        private static string clearString(string value)
        {
            if (value == null) return "";
            return value.Replace("\0", "");
        }


        /// <summary>
        /// Maps an OS file path to the virtual folder the multi-provider shows, then opens it. C:
        /// paths must start with PhoneMemoryPath, or Remove throws. For example,
        /// c:\Data\Users\Public\Pictures\Music\a.mp3 keeps \Music after the 29-character root and
        /// is placed under "Phone's Storage". D: paths drop the two-character drive and go under
        /// "SD Card". Any other path is taken as relative to app storage.
        /// </summary>
        public static void ChangeFolderToCurrentTrack(string fileToPlay)
        {
            string tmpFile = fileToPlay;
            // ToUpper makes the drive test case-insensitive, so "c:" and "C:" take the same
            // branch.
            if (tmpFile.ToUpper().StartsWith("C:") || tmpFile.ToUpper().StartsWith("D:"))
            {

                if (tmpFile.ToUpper().StartsWith("C:"))
                {
                    tmpFile = "\\Phone's Storage\\" + Path.GetDirectoryName(tmpFile).Remove(0, PhoneMemoryPath.Length);
                }
                else
                {
                    tmpFile = "\\SD Card\\" + Path.GetDirectoryName(tmpFile).Remove(0, 2);
                }
                changeFolderFromTile(tmpFile);
            }
            else
            {
                // For example, ftp\Music\a.mp3 becomes Local Storage\ftp\Music.
                tmpFile = Path.GetDirectoryName(@"Local Storage\" + tmpFile);
                changeFolderFromTile(tmpFile);
            }
        }

        /// <summary>
        /// Like ChangeFolderToCurrentTrack, but it first starts playback of the file's folder, then
        /// moves the main page to that folder.
        /// </summary>
        public static void DoPlayFile(string fileToPlay)
        {
            string tmpFile = fileToPlay;
            if (tmpFile.ToUpper().StartsWith("C:") || tmpFile.ToUpper().StartsWith("D:"))
            {
                StaticDB.prepareAndPlayFiles(null, tmpFile);
                if (tmpFile.ToUpper().StartsWith("C:"))
                {
                    tmpFile = "\\Phone's Storage\\" + Path.GetDirectoryName(tmpFile).Remove(0, PhoneMemoryPath.Length);
                }
                else
                {
                    tmpFile = "\\SD Card\\" + Path.GetDirectoryName(tmpFile).Remove(0, 2);
                }
                changeFolderFromTile(tmpFile);
            }
            else
            {
                // A relative path is made absolute under the app's local folder, because
                // prepareAndPlayFiles reads the real directory.
                string tmp = ApplicationData.Current.LocalFolder.Path + @"\" + tmpFile;
                StaticDB.prepareAndPlayFiles(null, tmp);
                tmpFile = Path.GetDirectoryName(@"Local Storage\" + tmpFile);
                changeFolderFromTile(tmpFile);
            }
        }

        /// <summary>
        /// Builds the playlist from every .mp3, .m4a and .wma file in the folder of item (or of
        /// extPath when item is null). It saves the playlist through AudioSourceManager, starts the
        /// background player and returns the number of tracks. A missing or unreadable folder
        /// throws out of Directory.GetFiles to the caller.
        /// </summary>
        public static int prepareAndPlayFiles(FileItem item, string extPath = null)
        {
            string fullPath = (item == null ? extPath : item.fsItem.OSFullPath);
            fullPath = fullPath.Replace(@"\", "/");
            string path = Path.GetDirectoryName(fullPath);

            var files = Directory.GetFiles(path);
            AudioSourceManager audioMan = new AudioSourceManager();
            List<AudioTrackItem> tracks = new List<AudioTrackItem>();
            // Marks that album art has been written, so only the first embedded picture found is
            // stored and the fallback images are skipped.
            bool pic = false;
            foreach (var file in files)
            {
                string ext = Path.GetExtension(file).ToUpper();
                if (ext == ".MP3" || ext == ".M4A" || ext == ".WMA")
                {
                    AudioTrackItem track = new AudioTrackItem();
                    track.FilePath = file;
                    // Title and FileName both start as the bare file name; tags may replace Title,
                    // but FileName stays for sorting.
                    track.Title = Path.GetFileNameWithoutExtension(file);
                    track.FileName = track.Title;
                    // A tag that cannot be read is skipped; the track is still added with the
                    // fields set up to the failure.
                    try
                    {
                        if (ext == ".WMA")
                        {
                            using (BinaryReader br = new BinaryReader(File.Open(file, FileMode.Open, FileAccess.Read)))
                            {
                                WMATag tag = new WMATag(br);
                                track.Album = tag.Album;
                                track.Artist = tag.Artist;
                                track.Title = tag.TrackName;
                            }
                        }
                        else
                            if (ext == ".MP3")
                            {
                                using (Stream fs = File.Open(file, FileMode.Open, FileAccess.Read))
                                {
                                    Mp3Stream mp3Stream = new Mp3Stream(fs, Mp3Permissions.Read);
                                    Id3Tag tag = null;
                                    if (mp3Stream.HasTags)
                                    {
                                        // ID3v2 is preferred, and ID3v1 is read only if there is
                                        // no v2 tag.
                                        tag = mp3Stream.GetTag(Id3TagFamily.Version2x);
                                        if (tag == null)
                                        {
                                            tag = mp3Stream.GetTag(Id3TagFamily.Version1x);
                                        }
                                        if (tag != null)
                                        {
                                            if (!pic && tag.Pictures != null && tag.Pictures.Count > 0)
                                            {
                                                pic = true;
                                                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                                                {
                                                    // The picture overwrites albumArt in isolated
                                                    // storage, the single image the player uses for the
                                                    // whole folder.
                                                    using (IsolatedStorageFileStream dest = store.OpenFile(StaticDB.albumArt, FileMode.Create))
                                                    {
                                                        var picData = tag.Pictures.FirstOrDefault();

                                                        picData.SaveImage(dest);
                                                    }
                                                }
                                            }

                                            track.Album = clearString(tag.Album.Value);
                                            track.TrackNumber = tag.Track;
                                            // The band field wins as artist; only when it is null
                                            // is the first entry of the artist list used.
                                            if (tag.Band.Value == null)
                                            {
                                                if (tag.Artists.Value != null && tag.Artists.Value.Count > 0)
                                                {
                                                    track.Artist = clearString(tag.Artists.Value.FirstOrDefault());
                                                }
                                            }
                                            else
                                            {
                                                track.Artist = clearString(tag.Band.Value);
                                            }
                                            track.Title = clearString(tag.Title.Value);
                                        }
                                    }
                                }
                            }
                    }
                    catch
                    {

                    }
                    tracks.Add(track);
                }
            }
            // With no embedded picture, the folder's folder.jpg is copied; if there is none, the
            // bundled logo is used. Any error along the way also falls back to the logo.
            if (!pic)
            {
                try
                {
                    if (File.Exists(Path.Combine(Path.GetDirectoryName(fullPath), "folder.jpg")))
                    {
                        using (var imageStream = File.Open(Path.Combine(Path.GetDirectoryName(fullPath), "folder.jpg"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                            {
                                using (IsolatedStorageFileStream dest = store.OpenFile(StaticDB.albumArt, FileMode.Create))
                                {
                                    imageStream.CopyTo(dest);
                                }
                            }
                        }
                    }
                    else
                    {
                        using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            using (IsolatedStorageFileStream dest = store.OpenFile(StaticDB.albumArt, FileMode.Create))
                            {
                                using (Stream stream = Application.GetResourceStream(new Uri(@"Assets/playerLogo.jpg", UriKind.Relative)).Stream)
                                {
                                    stream.CopyTo(dest);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        using (IsolatedStorageFileStream dest = store.OpenFile(StaticDB.albumArt, FileMode.Create))
                        {
                            using (Stream stream = Application.GetResourceStream(new Uri(@"Assets/playerLogo.jpg", UriKind.Relative)).Stream)
                            {
                                stream.CopyTo(dest);
                            }
                        }
                    }
                }
            }
            // Tracks the manager already holds for files in this folder are kept as they are;
            // tracks from other folders are dropped. Files not yet known are then appended.
            List<AudioTrackItem> toPlay = new List<AudioTrackItem>();
            foreach (var presentTrack in audioMan.AllTracks)
            {
                var foundItem = tracks.Where(x => x.FilePath == presentTrack.FilePath).FirstOrDefault();
                if (foundItem != null) toPlay.Add(presentTrack);
            }
            foreach (var presentTrack in tracks)
            {
                var foundItem = toPlay.Where(x => x.FilePath == presentTrack.FilePath).FirstOrDefault();
                if (foundItem == null) toPlay.Add(presentTrack);
            }
            audioMan.AllTracks.Clear();
            // The final order is by track number, with ties (such as untagged files, whose number
            // is left as set by the track type) broken by file name.
            audioMan.AllTracks = toPlay.OrderBy(x => x.TrackNumber).ThenBy(x => x.FileName).ToList();
            audioMan.SaveTracks();
            // The requested file starts if it is in the list; otherwise, for example after
            // doPlayFolder's dummy name, the first track of the sorted list plays.
            var foundTrack = audioMan.AllTracks.Where(x => x.FilePath == fullPath).FirstOrDefault();
            if (foundTrack != null)
            {
                BackgroundAudioPlayer.Instance.Track = foundTrack.AsTrack();
                BackgroundAudioPlayer.Instance.Play();
            }
            else if (audioMan.AllTracks.Count > 0)
            {
                BackgroundAudioPlayer.Instance.Track = audioMan.AllTracks.FirstOrDefault().AsTrack();
                BackgroundAudioPlayer.Instance.Play();
            }
            // Zero means the folder held no audio files and nothing was started.
            return toPlay.Count;
        }

        /// <summary>
        /// Plays every audio file in the folder and opens the music player page, or shows an error
        /// when nothing playable was found. Being async void, it gives its caller no way to await
        /// it.
        /// </summary>
        internal async static void doPlayFolder(string folder)
        {
            // A dummy file name is appended so GetDirectoryName yields the folder itself. A folder
            // that was deleted or cannot be read counts as one without music.
            int count = 0;
            try
            {
                // prepareAndPlayFiles takes a file path, so a name is appended for
                // Path.GetDirectoryName to strip, leaving the folder itself.
                count = prepareAndPlayFiles(null, folder + @"\aaa");
            }
            catch { }
            if (count == 0)
            {
                await MBStatic.ShowError(AppResources.txt_NoMusicFilesFound, false);
            }
            else
            {
                if (mainPage != null)
                {
                    // Navigation goes through the page's Dispatcher, because the code after the
                    // await may not run on the UI thread.
                    mainPage.Dispatcher.BeginInvoke(() =>
                    {
                        mainPage.NavigationService.Navigate(new Uri("/MusicPlayerForm.xaml", UriKind.Relative));
                    });
                }
            }
        }

        /// <summary>
        /// Adds up the byte lengths of all files below folder, recursing into subfolders one after
        /// another. A folder that does not exist gives 0. An error while walking stops that
        /// folder's count and returns the partial sum gathered so far.
        /// </summary>
        public static Task<long> GetFolderSize(string folder)
        {
            return Task.Run<long>(
                 async () =>
                 {
                     long size = 0;
                     try
                     {
                         var directory = new System.IO.DirectoryInfo(folder);
                         if (!directory.Exists) return 0;
                         var children = directory.GetFileSystemInfos();
                         foreach (var child in children)
                         {
                             if (child.Attributes.HasFlag(FileAttributes.Directory))
                                 size += await GetFolderSize(child.FullName);
                             else
                                 size += (child as System.IO.FileInfo).Length;
                         }
                     }
                     catch { }
                     return size;
                 });
        }

        /// <summary>
        /// Keeps what the app holds beside the files of the current folder (their cached thumbnails).
        /// </summary>
        public static WorkProvider WorkProvider = new WorkProvider();

        /// <summary>
        /// Set once media files were changed, so their tags are read anew.
        /// </summary>
        public static bool ReloadMediaMeta = false;

        /// <summary>
        /// Needs mainPage to be set, since it is used here without a null check.
        /// </summary>
        public static void CopyCutClear()
        {
            mainPage.FileClipboard.Clear();
        }
    }
}
