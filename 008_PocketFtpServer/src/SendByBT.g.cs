#pragma warning disable 1591

namespace PocketFtpServer {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    
    
    public partial class SendByBT : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Media.Animation.Storyboard RotateLogo;
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.Border logoImage;
        
        internal System.Windows.Controls.Grid ContentPanel;
        
        internal System.Windows.Controls.TextBlock txtFileName;
        
        internal System.Windows.Controls.TextBlock txtDevName;
        
        internal System.Windows.Controls.TextBlock txtStatus;
        
        internal System.Windows.Controls.ProgressBar prgBar;
        
        internal System.Windows.Controls.TextBlock txtCurrent;
        
        internal Microsoft.Phone.Controls.LongListSelector lbDevices;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/SendByBT.xaml", System.UriKind.Relative));
            this.RotateLogo = ((System.Windows.Media.Animation.Storyboard)(this.FindName("RotateLogo")));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.logoImage = ((System.Windows.Controls.Border)(this.FindName("logoImage")));
            this.ContentPanel = ((System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
            this.txtFileName = ((System.Windows.Controls.TextBlock)(this.FindName("txtFileName")));
            this.txtDevName = ((System.Windows.Controls.TextBlock)(this.FindName("txtDevName")));
            this.txtStatus = ((System.Windows.Controls.TextBlock)(this.FindName("txtStatus")));
            this.prgBar = ((System.Windows.Controls.ProgressBar)(this.FindName("prgBar")));
            this.txtCurrent = ((System.Windows.Controls.TextBlock)(this.FindName("txtCurrent")));
            this.lbDevices = ((Microsoft.Phone.Controls.LongListSelector)(this.FindName("lbDevices")));
        }
    }
}

#pragma warning restore 1591
