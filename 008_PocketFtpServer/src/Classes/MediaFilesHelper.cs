using System;
using System.Collections.ObjectModel;
using PocketFtpServer.MediaViewer;

namespace PocketFtpServer.Classes
{
    public static class MediaFilesHelper
    {
        /// <summary>
        /// Opens a listed media file as the file list does: a picture in the media viewer, music in the
        /// music player, any other in the video player.
        /// </summary>
        public static void OpenMediaFile(FileItem file)
        {
            if (file.FileType == FileTypes.ftImage)
            {
                MBStatic.MediaViewerItems = new ObservableCollection<object> { file as WPMediaFile ?? new WPMediaFile { PictureFile = file } };
                MBStatic.centerImage = MBStatic.MediaViewerItems[0];
                App.RootFrame.Navigate(new Uri("/PicMediaView.xaml", UriKind.Relative));
            }
            else if (file.FileType == FileTypes.ftMusic)
            {
                StaticDB.prepareAndPlayFiles(file, null);
                App.RootFrame.Navigate(new Uri("/MusicPlayerForm.xaml", UriKind.Relative));
            }
            else
            {
                StaticDB.editItem = file;
                App.RootFrame.Navigate(new Uri("/VideoPlayer.xaml", UriKind.Relative));
            }
        }
    }
}
