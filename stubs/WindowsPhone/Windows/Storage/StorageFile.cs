// Stand-in for Windows.Storage.StorageFile of Windows Phone 8: a file of the phone, found by its phone path
// (c:\Data\..., d:\..., mapped as in ApplicationData.cs; a path of this machine, as StorageFolder.Path gives,
// is taken as it is) or by an ms-appx:/// address, which names a file the app's assembly embeds (its LogicalName).
// OpenReadAsync gives a stream that WindowsRuntimeStreamExtensions.AsStreamForRead turns back into a Stream.
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        readonly Func<Stream> _open;

        internal StorageFile(string path, string localPath, Func<Stream> open)
        {
            Path = path;
            LocalPath = localPath;
            _open = open;
        }

        /// <summary>The path the app knows the file by.</summary>
        public string Path { get; }

        public string Name { get { return global::System.IO.Path.GetFileName(Path.Replace('\\', '/')); } }

        /// <summary>The file of this machine (null for a file the app embeds).</summary>
        internal string LocalPath { get; }

        /// <summary>The file of this machine that stands for a phone path (c:\..., d:\...) or a path of this machine.</summary>
        internal static string Local(string path)
        {
            if (path.Length >= 2 && path[1] == ':')
            {
                string drive = Environment.GetEnvironmentVariable("PHONE_DRIVE_" + char.ToUpperInvariant(path[0]))
                    ?? global::System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhoneDrives", char.ToLowerInvariant(path[0]).ToString());
                return global::System.IO.Path.Combine(drive, path.Substring(2).Replace('\\', '/').Trim('/'));
            }
            return path.Replace('\\', '/');
        }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            string local = Local(path);
            if (!File.Exists(local))
                return Task.FromException<StorageFile>(new FileNotFoundException("No such file: " + path));
            return Task.FromResult(new StorageFile(path, local, () => File.OpenRead(local)));
        }

        public static Task<StorageFile> GetFileFromApplicationUriAsync(Uri uri)
        {
            string path = uri.OriginalString.Substring(uri.OriginalString.IndexOf("///", StringComparison.Ordinal) + 3);
            var assembly = Application.Current.GetType().Assembly;
            using (var probe = XamlLoader.OpenResource(assembly, path))
                if (probe == null)
                    return Task.FromException<StorageFile>(new FileNotFoundException("The app has no file " + uri));
            return Task.FromResult(new StorageFile(path, null, () => XamlLoader.OpenResource(assembly, path)));
        }

        public Task<IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            return Task.FromResult<IRandomAccessStreamWithContentType>(new RandomAccessStream(_open()));
        }

        public Task DeleteAsync()
        {
            File.Delete(LocalPath);
            return Task.CompletedTask;
        }
    }
}
