// Stand-in for Windows.Storage.ApplicationData of Windows Phone 8: the app's local folder, which is the
// same folder that IsolatedStorageFile.GetUserStoreForApplication() opens.
using System.IO.IsolatedStorage;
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
    }
}
