// Stand-in for Windows.Storage.ApplicationData and StorageFolder of Windows Phone 8: the app's local folder,
// which is the same folder that IsolatedStorageFile.GetUserStoreForApplication() opens, and the phone's
// drives (c:\Data\..., the SD card d:\), each a folder of this machine named by the environment variable
// PHONE_DRIVE_<LETTER> (default: <local application data>/PhoneDrives/<letter>).
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading.Tasks;
using System.Reflection;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder { get; } = new StorageFolder(IsolatedStoreRoot());

        static string IsolatedStoreRoot()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                var root = (string)typeof(IsolatedStorageFile)
                    .GetProperty("RootDirectory", BindingFlags.Instance | BindingFlags.NonPublic)
                    .GetValue(store);
                return root.TrimEnd('/', '\\');
            }
        }
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path) { Path = path; }

        public string Path { get; }

        /// <summary>The folder of this machine that stands for the phone path (e.g. d:\Music); throws if it is missing.</summary>
        public static Task<StorageFolder> GetFolderFromPathAsync(string path)
        {
            string drive = Environment.GetEnvironmentVariable("PHONE_DRIVE_" + char.ToUpperInvariant(path[0]))
                ?? global::System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhoneDrives", char.ToLowerInvariant(path[0]).ToString());
            string local = global::System.IO.Path.Combine(drive, path.Substring(2).Replace('\\', '/').Trim('/'));
            if (!Directory.Exists(local))
                return Task.FromException<StorageFolder>(new FileNotFoundException("No such folder: " + path));
            return Task.FromResult(new StorageFolder(local.TrimEnd('/')));
        }

        /// <summary>The file of this folder by its name or relative path ('\' or '/'); throws if it is missing.</summary>
        public Task<StorageFile> GetFileAsync(string name)
        {
            string local = global::System.IO.Path.Combine(Path, name.Replace('\\', '/'));
            if (!File.Exists(local))
                return Task.FromException<StorageFile>(new FileNotFoundException("No such file: " + name));
            return Task.FromResult(new StorageFile(local, local, () => File.OpenRead(local)));
        }

        /// <summary>The subfolder of that name, made if it is missing (the only option is OpenIfExists).</summary>
        public Task<StorageFolder> CreateFolderAsync(string name, CreationCollisionOption options)
        {
            string local = global::System.IO.Path.Combine(Path, name.Replace('\\', '/'));
            Directory.CreateDirectory(local);
            return Task.FromResult(new StorageFolder(local));
        }

        /// <summary>The subfolder of that name; throws if it is missing.</summary>
        public Task<StorageFolder> GetFolderAsync(string name)
        {
            string local = global::System.IO.Path.Combine(Path, name.Replace('\\', '/'));
            if (!Directory.Exists(local))
                return Task.FromException<StorageFolder>(new FileNotFoundException("No such folder: " + name));
            return Task.FromResult(new StorageFolder(local));
        }
    }
}
