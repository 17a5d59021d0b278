using System.IO;
using System.IO.IsolatedStorage;
using System.Threading.Tasks;

namespace PocketFtpServer.Classes
{
    public static class StorageHelper
    {
        /// <summary>
        /// Opens a file of the app's local storage by its path there (e.g. ftp\a.txt), for reading only when
        /// readOnly is set.
        /// </summary>
        public static Task<Stream> GetLocalFileStream(string fileName, bool readOnly)
        {
            return Task.Run<Stream>(() =>
            {
                using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    return isf.OpenFile(fileName.Replace('\\', '/'), FileMode.Open, readOnly ? FileAccess.Read : FileAccess.ReadWrite);
                }
            });
        }
    }
}
