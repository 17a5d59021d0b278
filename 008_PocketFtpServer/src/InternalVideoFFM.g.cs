#pragma warning disable 1591

namespace PocketFtpServer {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    
    
    public partial class InternalVideoFFM : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal Microsoft.PlayerFramework.MediaPlayer mediaElement1;
        
        internal System.Windows.Controls.TextBlock txtHud;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/InternalVideoFFM.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.mediaElement1 = ((Microsoft.PlayerFramework.MediaPlayer)(this.FindName("mediaElement1")));
            this.txtHud = ((System.Windows.Controls.TextBlock)(this.FindName("txtHud")));
        }
    }
}
