using System.IO;
using Windows.Storage;

namespace PocketFtpServer.Classes
{
    public static class SearchFileDlg
    {
        /// <summary>
        /// The folder a download ends in when no other is chosen: the download service's ftp\Downloads
        /// of the local folder.
        /// </summary>
        public static string AfterDlg
        {
            get { return Path.Combine(ApplicationData.Current.LocalFolder.Path, "ftp", "Downloads"); }
        }
    }
}
