// Stand-in for Windows.Phone.Storage.SharedAccess.SharedStorageAccessManager of Windows Phone 8: the files
// other apps share with this one, each known by the token the phone hands the app when it opens it
// (the device's "share" command adds one with AddFile).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;

namespace Windows.Phone.Storage.SharedAccess
{
    public static class SharedStorageAccessManager
    {
        static readonly ConcurrentDictionary<string, string> Files = new ConcurrentDictionary<string, string>();

        /// <summary>What the phone does when another app shares the file: gives it a token for this app.</summary>
        public static string AddFile(string path)
        {
            string token = Guid.NewGuid().ToString();
            Files[token] = Path.GetFullPath(path);
            return token;
        }

        static string PathOf(string token)
        {
            string path;
            if (token == null || !Files.TryGetValue(token, out path))
                throw new FileNotFoundException("No shared file for the token " + token);
            return path;
        }

        public static string GetSharedFileName(string fileToken) => Path.GetFileName(PathOf(fileToken));

        public static Task<StorageFile> CopySharedFileAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option, string fileToken)
        {
            return Task.Run(() =>
            {
                string source = PathOf(fileToken);
                string target = Path.Combine(destinationFolder.Path, desiredNewName);
                if (File.Exists(target) && option == NameCollisionOption.GenerateUniqueName)
                {
                    string name = Path.GetFileNameWithoutExtension(desiredNewName), ext = Path.GetExtension(desiredNewName);
                    for (int i = 2; File.Exists(target); i++)
                        target = Path.Combine(destinationFolder.Path, name + " (" + i + ")" + ext);
                }
                File.Copy(source, target, option == NameCollisionOption.ReplaceExisting);
                return new StorageFile(target, target, () => File.OpenRead(target));
            });
        }
    }
}
