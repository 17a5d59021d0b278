using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using WPTcpConnections.FileSystemProviders;

namespace PocketFtpServer.Classes
{
    /// <summary>
    /// What the app keeps beside the files of the current folder: the thumbnails FileTypeToPreviewConverter
    /// caches for the phone's own storages. No storage of the app is the phone's music library, so none
    /// keeps a media database to update.
    /// </summary>
    public class WorkProvider
    {
        public WorkStorage Storage = new WorkStorage();

        private static BaseFileSystemProvider Current
        {
            get { return StaticDB.MultiProvider.CurrentProvider; }
        }

        public bool isThumbProvider
        {
            get
            {
                return Current != null && (Current.TypeID == AllProviders.WindowsProvider || Current.TypeID == AllProviders.SDCardProvider || Current.TypeID == AllProviders.IsoStorage);
            }
        }

        public bool isMediaDBProvider
        {
            get { return false; }
        }

        /// <summary>
        /// Moves a renamed file's cached thumbnail to its new name. As in the converter, a failure only loses the cache.
        /// </summary>
        public Task RenameFileThumb(string oldName, string newName)
        {
            return Task.Run(() =>
            {
                try
                {
                    string thumb = thumbPath(newName);
                    string oldThumb = thumb.Substring(0, thumb.Length - newName.Length) + oldName;
                    if (File.Exists(oldThumb))
                        File.Move(oldThumb, thumb);
                }
                catch { }
            });
        }

        public Task DeleteFileThumb(string name)
        {
            return Task.Run(() =>
            {
                try
                {
                    string thumb = thumbPath(name);
                    if (File.Exists(thumb))
                        File.Delete(thumb);
                }
                catch { }
            });
        }

        public Task DeleteFileDB(string name)
        {
            throw new NotSupportedException();
        }

        public Task EditFileDB(string title, string action, string pictureUrl)
        {
            throw new NotSupportedException();
        }

        private static string thumbPath(string name)
        {
            return FileTypeToPreviewConverter.getCachePath(Current.GetFile(name) ?? new FileSystemItem(Current, FileSystemItemType.fsiFile, name, Current.CurrentFolder));
        }
    }

    /// <summary>
    /// The app's own files that new documents start from.
    /// </summary>
    public class WorkStorage
    {
        public string GetWordTemplateFile()
        {
            return templateFile("new.docx");
        }

        public string GetExcelTemplateFile()
        {
            return templateFile("new.xlsx");
        }

        /// <summary>
        /// The template of the app's package, copied to the local folder, where it can be read as a file.
        /// </summary>
        private static string templateFile(string name)
        {
            string path = Path.Combine(ApplicationData.Current.LocalFolder.Path, name);
            StorageFile template = StorageFile.GetFileFromApplicationUriAsync(new Uri("ms-appx:///templates/" + name)).GetAwaiter().GetResult();
            using (Stream source = template.OpenReadAsync().GetAwaiter().GetResult().AsStreamForRead())
            using (Stream copy = File.Create(path))
                source.CopyTo(copy);
            return path;
        }
    }
}
