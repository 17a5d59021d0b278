using System;
using System.Threading.Tasks;

namespace WPTcpConnections.FileSystemProviders
{
    /// <summary>
    /// One provider of the pool, as MultiStorageProvider.GetObjectProviderFromSource hands it out.
    /// </summary>
    public interface IFileSystemProvider
    {
        BaseFileSystemProvider Provider { get; }
        SourceFileHandler UploadHandler { get; }
    }

    public class SourceFileHandler : IFileSystemProvider
    {
        public SourceFileHandler(BaseFileSystemProvider provider)
        {
            Provider = provider;
        }

        public BaseFileSystemProvider Provider { get; private set; }

        public SourceFileHandler UploadHandler
        {
            get { return this; }
        }

        /// <summary>
        /// The version of a file of the provider's current folder, given as an http path whose last
        /// segment is the escaped file name: its size and change time, or null when there is no such
        /// file. A cached copy stored under the same value is the same file.
        /// </summary>
        public Task<string> GetXHash(string httpPath)
        {
            return Task.Run(() =>
            {
                FileSystemItem file = Provider.GetFile(Uri.UnescapeDataString(httpPath.Substring(httpPath.LastIndexOf('/') + 1)));
                return file == null ? null : file.FileSize + "-" + file.ChangeTime.Ticks;
            });
        }
    }
}
