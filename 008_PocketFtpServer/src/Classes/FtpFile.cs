using System.IO;
using System.Text;
using System.Threading.Tasks;
using WPTcpConnections.FileSystemProviders;

namespace PocketFtpServer.Classes
{
    /// <summary>
    /// A file to be made in a provider's current folder; its name, folder and provider are set before it exists.
    /// </summary>
    public class FtpFile : FileItem
    {
        public FtpFile()
        {
            fsItem = new FileSystemItem() { Type = FileSystemItemType.fsiFile };
        }

        public new string Name
        {
            get { return fsItem.Name; }
            set { fsItem.Name = value; }
        }

        public string Path
        {
            get { return fsItem.Path; }
            set { fsItem.Path = value; }
        }

        public BaseFileSystemProvider Owner
        {
            get { return fsItem.Owner; }
            set { fsItem.Owner = value; }
        }

        /// <summary>
        /// Writes the file with the data; false when it exists and may not be overwritten.
        /// </summary>
        public bool Create(byte[] data, bool overwrite, PlatformID[] platforms)
        {
            if (!overwrite && Owner.FileExists(Name))
                return false;
            using (Stream created = Owner.CreateFile(Name))
                created.Write(data, 0, data.Length);
            return true;
        }

        /// <summary>
        /// Writes the file off the UI thread with the data, or with the text when there is no data.
        /// </summary>
        public Task CreateFile(byte[] data, bool overwrite, string text, PlatformID platform)
        {
            return Task.Run(() => Create(data ?? Encoding.UTF8.GetBytes(text), overwrite, new PlatformID[] { platform }));
        }

        /// <summary>
        /// Takes the provider's entry of the file once it is written.
        /// </summary>
        public void FinishedCreating()
        {
            fsItem = Owner.GetFile(Name) ?? fsItem;
        }

        /// <summary>
        /// Has the provider hand this file to its AddToZip handlers for the archive; the entry's name is
        /// the text before "||" (the rest names the folder the file came from).
        /// </summary>
        public void AddItemToArchive(FtpFile archive, string entry)
        {
            fsItem.Owner.AddItemToZip(fsItem, entry.Substring(0, entry.IndexOf("||")), archive);
        }
    }
}
