using System;
using System.Windows;
using PocketFtpServer.Classes;

namespace PocketFtpServer
{
    /// <summary>
    /// The item menu's entries that open a page about the held file; the pages read it from StaticDB.editItem.
    /// </summary>
    public partial class MainPage
    {
        void itemInfo_Click(object sender, RoutedEventArgs e) { OpenItemPage(_heldItem, "/FileInfoPage.xaml"); }
        void itemViewText_Click(object sender, RoutedEventArgs e) { OpenItemPage(_heldItem, "/TextEditor.xaml"); }

        void OpenItemPage(FileItem item, string page)
        {
            if (item == null || item.IsFolder)
                return;
            StaticDB.editItem = item;
            NavigationService.Navigate(new Uri(page, UriKind.Relative));
        }
    }
}
