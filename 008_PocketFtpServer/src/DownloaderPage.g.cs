#pragma warning disable 1591

namespace PocketFtpServer {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    
    
    public partial class DownloaderPage : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Media.Animation.Storyboard RotateLogo;
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.Border logoImage;
        
        internal System.Windows.Controls.Grid ContentPanel;
        
        internal Microsoft.Phone.Controls.LongListSelector lstAll;
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/DownloaderPage.xaml", System.UriKind.Relative));
            this.RotateLogo = ((System.Windows.Media.Animation.Storyboard)(this.FindName("RotateLogo")));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.logoImage = ((System.Windows.Controls.Border)(this.FindName("logoImage")));
            this.ContentPanel = ((System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
            this.lstAll = ((Microsoft.Phone.Controls.LongListSelector)(this.FindName("lstAll")));
        }
    }
}

#pragma warning restore 1591
