using System.IO;
using System.Net;
using System.Threading.Tasks;
using Windows.Storage;
using WPTcpConnections.FileSystemProviders;

namespace PocketFtpServer.Classes
{
    /// <summary>
    /// Downloads one file by its address (http or ftp) into the cache's temporary file of the local
    /// folder, signed by the provider it comes from (the pooled source named, if any).
    /// </summary>
    public class DownloadManager
    {
        BaseFileSystemProvider _provider;
        string _folder;
        TempFileCache _cache;

        public DownloadManager(BaseFileSystemProvider provider, string folder, TempFileCache cache, string sourceName)
        {
            _provider = StaticDB.MultiProvider.GetProvider(sourceName) ?? provider;
            _folder = folder;
            _cache = cache;
        }

        /// <summary>
        /// The downloaded file, or null when it has not the expected size. With isAbleToCache it is also
        /// kept in the folder under its name and recorded in the cache under xHash.
        /// </summary>
        public async Task<object> DownloadAndCheckDownload(DirectoryItem item, long size, bool isAbleToCache, string xHash)
        {
            string temp = Path.Combine(ApplicationData.Current.LocalFolder.Path, _cache.TempFileName);
            WebRequest request = WebRequest.Create(item.Path);
            if (request is HttpWebRequest)
                _provider.SetAuthHeaders((HttpWebRequest)request);
            using (WebResponse response = await request.GetResponseAsync())
            using (Stream input = response.GetResponseStream())
            using (Stream output = File.Create(temp))
                await input.CopyToAsync(output);
            if (new FileInfo(temp).Length != size)
                return null;
            if (isAbleToCache)
            {
                string kept = Path.Combine(_folder, item.Name);
                File.Copy(temp, kept, true);
                _cache.AddOrReplaceCacheItem(kept, xHash, "");
            }
            return await StorageFile.GetFileFromPathAsync(temp);
        }
    }

    // A file by its name and address
    public class DirectoryItem
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
