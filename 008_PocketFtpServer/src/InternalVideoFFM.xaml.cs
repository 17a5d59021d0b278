using System;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using PocketFtpServer.Classes;

namespace PocketFtpServer
{
    /// <summary>
    /// Plays StaticDB.FileTempPath (a stream address or a downloaded file), with
    /// StaticDB.FileTempPathForHUD shown over it (empty for none).
    /// </summary>
    public partial class InternalVideoFFM : PhoneApplicationPage
    {
        public InternalVideoFFM()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            txtHud.Text = StaticDB.FileTempPathForHUD;
            mediaElement1.Source = new Uri(StaticDB.FileTempPath, UriKind.RelativeOrAbsolute);
        }
    }
}
