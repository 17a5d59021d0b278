/*
 * Routed event arguments carrying the chosen menu entry's numeric id and the FileItem it applies
 * to.
 */
using System.Windows;

namespace PocketFtpServer.Classes.Controls
{    
    public class SelectMenuArgs : RoutedEventArgs
    {
        public int MenuID { get; set; }
        public FileItem File { get; set; }

        public SelectMenuArgs(int menuID, FileItem file)
        {
            MenuID = menuID;
            File = file;
        }
    }
}
