using System;

namespace PocketFtpServer.Classes.Controls
{
    /// <summary>
    /// Event data of SelectFileFromList.MenuSelected: the file picked from the list.
    /// </summary>
    public class SelectedFileEventArgs : EventArgs
    {
        public FileItem File { get; private set; }

        public SelectedFileEventArgs(FileItem file)
        {
            File = file;
        }
    }
}
