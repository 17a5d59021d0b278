using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using PocketFtpServer.Classes;
using PocketFtpServer.Classes.Actions;
using PocketFtpServer.Resources;

namespace PocketFtpServer
{
    /// <summary>
    /// Downloads the file StaticDB.FileTempPath names into the download folder (a multipart .mht
    /// already being joined is waited for instead) and shows where it was saved, or the error.
    /// </summary>
    public partial class DownloadingDialog : PhoneApplicationPage
    {
        public DownloadingDialog()
        {
            InitializeComponent();
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            txtName.Text = AppResources.txt_Downloading + " " + Path.GetFileName(StaticDB.FileTempPath.Replace('\\', '/'));
            Task<string> job = DownloadMultipartMhtAction.Running ?? new DownloadMultipartMhtAction(StaticDB.Provider, StaticDB.MultiProvider).DownloadAndComposeMultipartMht();
            try
            {
                txtResult.Text = await job;
            }
            catch (Exception ex)
            {
                txtResult.Text = ex.Message;
            }
            DownloadMultipartMhtAction.Running = null;
            pgBar.Visibility = Visibility.Collapsed;
        }
    }
}
