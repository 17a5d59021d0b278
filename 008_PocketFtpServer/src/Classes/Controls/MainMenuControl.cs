using System.Windows;
using Microsoft.Phone.Controls;

namespace PocketFtpServer.Classes.Controls
{
    /// <summary>
    /// The menu of one file of the list: the file it acts on, and which of its items show.
    /// </summary>
    public class MainMenuControl : ContextMenu
    {
        public FileItem File { get; set; }

        public void ShowMenuItem(int index, bool show)
        {
            (Items[index] as UIElement).Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
