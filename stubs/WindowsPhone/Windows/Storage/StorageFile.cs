// Stand-in for Windows.Storage.StorageFile of Windows Phone 8: a file of this machine (see ApplicationData.cs).
namespace Windows.Storage
{
    public sealed class StorageFile
    {
        internal StorageFile(string path) { Path = path; }

        public string Path { get; }
        public string Name => System.IO.Path.GetFileName(Path);
    }
}
