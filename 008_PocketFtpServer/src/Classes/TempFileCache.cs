using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.Storage;

namespace PocketFtpServer.Classes
{
    /// <summary>
    /// The copies of remote files kept in a media folder, each recorded (in the HttpCacheManager store
    /// "temp") under the version its remote file had; and the name of the temporary download.
    /// </summary>
    public class TempFileCache : HTTPCacher.HttpCacheManager
    {
        public TempFileCache() : base("temp")
        {
        }

        // The file of the local folder that DownloadManager downloads into
        public string TempFileName
        {
            get { return "download.tmp"; }
        }

        public string PathConvertToTemp(StorageFolder folder, string name)
        {
            return Path.Combine(folder.Path, name);
        }

        /// <summary>
        /// True when the copy at the path is there and was recorded under that version (of that part, or
        /// of the whole file for part -1).
        /// </summary>
        public bool IsEntryInCache(string path, int part, string xHash)
        {
            return File.Exists(path) && GetKeyForURL(path) == (part < 0 ? xHash : part + ":" + xHash);
        }

        // The copies of .mht files and their parts in the folder
        public IEnumerable<MhtTempEntity> GetMhtTempEntities(StorageFolder folder)
        {
            return Directory.GetFiles(folder.Path).Where(x => Path.GetFileName(x).Contains(".mht")).Select(x => new MhtTempEntity { Path = x });
        }

        // The first of them by name that has this name and size, or null
        public MhtTempEntity GetOrderedMhtTempEntities(StorageFolder folder, string name, long size)
        {
            return GetMhtTempEntities(folder).OrderBy(x => x.Path).FirstOrDefault(x => Path.GetFileName(x.Path) == name && new FileInfo(x.Path).Length == size);
        }
    }

    public class MhtTempEntity
    {
        public string Path { get; set; }

        public StorageFile File
        {
            get { return StorageFile.GetFileFromPathAsync(Path).Result; }
        }
    }
}
