using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;

namespace PocketFtpServer.Classes.WindowsAudio
{
    /// <summary>
    /// An encoding that names in tags without one of their own (ID3v1) are read in.
    /// </summary>
    public class FileItemEncoding
    {
        /// <summary>
        /// The encodings in use, the first one first; null reads them as TagLibSharp does.
        /// </summary>
        public static ObservableCollection<FileItemEncoding> FileItemEncodings;

        public FileItemEncoding(Encoding encoding)
        {
            Encoding = encoding;
        }

        public Encoding Encoding { get; private set; }

        public static Task<ObservableCollection<FileItemEncoding>> GetFileItemEncodings(string name)
        {
            return Task.Run(() =>
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return new ObservableCollection<FileItemEncoding>() { new FileItemEncoding(Encoding.GetEncoding(name)) };
            });
        }
    }
}
