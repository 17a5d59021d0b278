#pragma warning disable 1591

namespace PocketFtpServer {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    
    
    public partial class DownloadingDialog : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Controls.StackPanel LayoutRoot;
        
        internal System.Windows.Controls.TextBlock txtName;
        
        internal System.Windows.Controls.ProgressBar pgBar;
        
        internal System.Windows.Controls.TextBlock txtResult;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/DownloadingDialog.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.StackPanel)(this.FindName("LayoutRoot")));
            this.txtName = ((System.Windows.Controls.TextBlock)(this.FindName("txtName")));
            this.pgBar = ((System.Windows.Controls.ProgressBar)(this.FindName("pgBar")));
            this.txtResult = ((System.Windows.Controls.TextBlock)(this.FindName("txtResult")));
        }
    }
}
