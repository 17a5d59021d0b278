#pragma warning disable 1591

namespace PocketFtpServer {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    
    
    public partial class FtpServerPage : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Media.Animation.Storyboard RotateLogo;
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.Border image;
        
        internal System.Windows.Controls.Grid ContentPanel;
        
        internal System.Windows.Controls.TextBlock txtUrl;
        
        internal System.Windows.Controls.TextBlock txtConnections;
        
        internal Microsoft.Phone.Controls.LongListSelector txtLog;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/FtpServerPage.xaml", System.UriKind.Relative));
            this.RotateLogo = ((System.Windows.Media.Animation.Storyboard)(this.FindName("RotateLogo")));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.image = ((System.Windows.Controls.Border)(this.FindName("image")));
            this.ContentPanel = ((System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
            this.txtUrl = ((System.Windows.Controls.TextBlock)(this.FindName("txtUrl")));
            this.txtConnections = ((System.Windows.Controls.TextBlock)(this.FindName("txtConnections")));
            this.txtLog = ((Microsoft.Phone.Controls.LongListSelector)(this.FindName("txtLog")));
        }
    }
}

#pragma warning restore 1591
