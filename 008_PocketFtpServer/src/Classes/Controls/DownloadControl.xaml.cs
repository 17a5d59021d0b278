/*
 * Passes start and stop clicks to the DownloadItem bound as DataContext, which does the
 * downloading.
 */
namespace PocketFtpServer.Classes.Controls
{
    using PocketFtpServer.Classes.Downloader;
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public partial class DownloadControl : UserControl
    {
        public DownloadControl()
        {
            InitializeComponent();
        }

        private void startDownloadClick(object sender, EventArgs e)
        {
            // If DataContext is not a DownloadItem, the as cast gives null and the call below
            // raises NullReferenceException.
            DownloadItem item = DataContext as DownloadItem;
            item.StartDownloading();
        }

        private void stopDownloadClick(object sender, EventArgs e)
        {
            DownloadItem item = DataContext as DownloadItem;
            item.StopDownloading();
        }
    }
}
