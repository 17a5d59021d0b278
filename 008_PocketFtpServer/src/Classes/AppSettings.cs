/*
 * Maps each typed property to one entry of the application's IsolatedStorageSettings, keyed by the
 * property's name. Reads fall back to a built-in default when the key is missing. Writes change
 * only the in-memory settings until SaveSettings persists them. A default is never written back,
 * so a value that is read but never set is recomputed on every read.
 */
using System;
using System.IO.IsolatedStorage;

namespace PocketFtpServer.Classes
{
    /// <summary>
    /// The app's settings, each kept under its name in IsolatedStorageSettings; SaveSettings writes them out.
    /// </summary>
    public class AppSettings
    {
        readonly IsolatedStorageSettings _settings = IsolatedStorageSettings.ApplicationSettings;

        /// <summary>
        /// T is inferred from the default, and each property's setter stores the same type its
        /// getter reads, so T matches what is kept under the key; a missing key returns the default
        /// without storing it.
        /// </summary>
        T Get<T>(string key, T defaultValue)
        {
            T value;
            return _settings.TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// The indexer adds a missing key or replaces an existing one; nothing reaches storage
        /// until SaveSettings.
        /// </summary>
        void Set(string key, object value)
        {
            _settings[key] = value;
        }

        /// <summary>
        /// Persists the entries currently held in the settings, so only setter calls made before
        /// this survive a restart.
        /// </summary>
        public void SaveSettings()
        {
            _settings.Save();
        }

        // sorting and navigation
        public int SortType { get { return Get("SortType", 0); } set { Set("SortType", value); } }
        public int SortAscDesc { get { return Get("SortAscDesc", 0); } set { Set("SortAscDesc", value); } }
        public bool FBUseBackButton { get { return Get("FBUseBackButton", true); } set { Set("FBUseBackButton", value); } }
        public bool AskForExit { get { return Get("AskForExit", false); } set { Set("AskForExit", value); } }
        public bool FBShowAsGrid { get { return Get("FBShowAsGrid", false); } set { Set("FBShowAsGrid", value); } }
        public bool FBShowThumbnails { get { return Get("FBShowThumbnails", true); } set { Set("FBShowThumbnails", value); } }
        public bool ShowHiddenFiles { get { return Get("ShowHiddenFiles", false); } set { Set("ShowHiddenFiles", value); } }
        public bool ShowWarning { get { return Get("ShowWarning", true); } set { Set("ShowWarning", value); } }

        // start-up and review
        public bool FTPRunUnderLock { get { return Get("FTPRunUnderLock", false); } set { Set("FTPRunUnderLock", value); } }
        /// <summary>
        /// ShowCount and StartCount start at 0 and hold whatever count callers store; this class
        /// never changes them on its own.
        /// </summary>
        public int ShowCount { get { return Get("ShowCount", 0); } set { Set("ShowCount", value); } }
        public bool DoNotAsk { get { return Get("DoNotAsk", false); } set { Set("DoNotAsk", value); } }
        public int StartCount { get { return Get("StartCount", 0); } set { Set("StartCount", value); } }

        // passcode
        public bool IsPasProtected { get { return Get("IsPasProtected", false); } set { Set("IsPasProtected", value); } }
        public string AppPassword { get { return Get("AppPassword", ""); } set { Set("AppPassword", value); } }
        public bool AskForPassWhenBack { get { return Get("AskForPassWhenBack", false); } set { Set("AskForPassWhenBack", value); } }

        // FTP server
        public bool FTPUseAuth { get { return Get("FTPUseAuth", false); } set { Set("FTPUseAuth", value); } }
        public string FTPUser { get { return Get("FTPUser", ""); } set { Set("FTPUser", value); } }
        public string FTPPass { get { return Get("FTPPass", ""); } set { Set("FTPPass", value); } }
        public bool FTPSDCard { get { return Get("FTPSDCard", false); } set { Set("FTPSDCard", value); } }
        public bool FTPVFPhoto { get { return Get("FTPVFPhoto", false); } set { Set("FTPVFPhoto", value); } }
        /// <summary>
        /// The L suffix makes the product a long, so T is long and matches the setter; the default
        /// is 100 × 1024 × 1024 = 104,857,600 bytes.
        /// </summary>
        public long FTPMaxFileSizeBytes { get { return Get("FTPMaxFileSizeBytes", 100L * 1024 * 1024); } set { Set("FTPMaxFileSizeBytes", value); } }
        public bool UseScheduler { get { return Get("UseScheduler", false); } set { Set("UseScheduler", value); } }
        /// <summary>
        /// DateTime.Today is read on every get, so until StartTime is set its default is 01:00 of
        /// the current day and moves forward after midnight; StopTime likewise defaults to 07:00 of
        /// the current day.
        /// </summary>
        public DateTime StartTime { get { return Get("StartTime", DateTime.Today.AddHours(1)); } set { Set("StartTime", value); } }
        public DateTime StopTime { get { return Get("StopTime", DateTime.Today.AddHours(7)); } set { Set("StopTime", value); } }

        // downloads, cache and temporary files
        public bool AutoStartDownloads { get { return Get("AutoStartDownloads", false); } set { Set("AutoStartDownloads", value); } }
        public bool ClearTempFolderOnOpen { get { return Get("ClearTempFolderOnOpen", false); } set { Set("ClearTempFolderOnOpen", value); } }
        public string CustomDefaultFolder { get { return Get("CustomDefaultFolder", ""); } set { Set("CustomDefaultFolder", value); } }
        /// <summary>
        /// The default uses the same long arithmetic: 20 × 1024 × 1024 = 20,971,520 bytes.
        /// </summary>
        public long DirectDLMaxSize { get { return Get("DirectDLMaxSize", 20L * 1024 * 1024); } set { Set("DirectDLMaxSize", value); } }
        /// <summary>
        /// The default is the relative name "tmp" until another path is stored.
        /// </summary>
        public string TempFilesStoragePath { get { return Get("TempFilesStoragePath", "tmp"); } set { Set("TempFilesStoragePath", value); } }
        public bool UseCache { get { return Get("UseCache", true); } set { Set("UseCache", value); } }
        public bool AskForFFmpeg { get { return Get("AskForFFmpeg", false); } set { Set("AskForFFmpeg", value); } }
        public bool FFMEnabled { get { return Get("FFMEnabled", false); } set { Set("FFMEnabled", value); } }

        // media
        public bool PlayerTitle { get { return Get("PlayerTitle", false); } set { Set("PlayerTitle", value); } }
        /// <summary>
        /// The default is 200 × 1024 × 1024 = 209,715,200 bytes.
        /// </summary>
        public long MaxPreviewFileSize { get { return Get("MaxPreviewFileSize", 200L * 1024 * 1024); } set { Set("MaxPreviewFileSize", value); } }
        /// <summary>
        /// The default is 50; this class puts no bounds on stored values.
        /// </summary>
        public int VideoVolumeLevel { get { return Get("VideoVolumeLevel", 50); } set { Set("VideoVolumeLevel", value); } }

        // file types by extension (lower case, without the dot)
        public string[] PictureExtensions { get { return Get("PictureExtensions", new[] { "jpg", "jpeg", "png", "gif", "bmp" }); } set { Set("PictureExtensions", value); } }
        public string[] VideoExtensions { get { return Get("VideoExtensions", new[] { "mp4", "wmv", "avi", "3gp", "mov", "m4v" }); } set { Set("VideoExtensions", value); } }
        public string[] VideoExtensionsFFM { get { return Get("VideoExtensionsFFM", new[] { "flv", "mkv" }); } set { Set("VideoExtensionsFFM", value); } }
        public string[] MusicExtensions { get { return Get("MusicExtensions", new[] { "mp3", "wma", "m4a", "wav", "aac" }); } set { Set("MusicExtensions", value); } }
        public string[] TextExtensions { get { return Get("TextExtensions", new[] { "txt", "xml", "log", "ini", "csv" }); } set { Set("TextExtensions", value); } }
        public string[] DocumentExtensions { get { return Get("DocumentExtensions", new[] { "doc", "docx", "xls", "xlsx", "ppt", "pptx" }); } set { Set("DocumentExtensions", value); } }
        public string[] EbookExtensions { get { return Get("EbookExtensions", new[] { "epub", "fb2" }); } set { Set("EbookExtensions", value); } }
        public string[] MobiExtensions { get { return Get("MobiExtensions", new[] { "mobi" }); } set { Set("MobiExtensions", value); } }
        public string[] RingtoneExtensions { get { return Get("RingtoneExtensions", new[] { "m4r" }); } set { Set("RingtoneExtensions", value); } }

        // sending
        public bool FSByNFC { get { return Get("FSByNFC", false); } set { Set("FSByNFC", value); } }
        public string LastMailTo { get { return Get("LastMailTo", ""); } set { Set("LastMailTo", value); } }
        public string SmtpServer { get { return Get("SmtpServer", ""); } set { Set("SmtpServer", value); } }
        /// <summary>
        /// The default is 587, the standard SMTP submission port.
        /// </summary>
        public int SmtpPort { get { return Get("SmtpPort", 587); } set { Set("SmtpPort", value); } }
        public string SmtpUsername { get { return Get("SmtpUsername", ""); } set { Set("SmtpUsername", value); } }
        public string SmtpPassword { get { return Get("SmtpPassword", ""); } set { Set("SmtpPassword", value); } }
        public bool SmtpUseSSL { get { return Get("SmtpUseSSL", false); } set { Set("SmtpUseSSL", value); } }
    }
}
