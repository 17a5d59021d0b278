#pragma warning disable 1591

namespace PocketFtpServer.Classes.Controls {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    
    
    public partial class DownloadControl : System.Windows.Controls.UserControl {
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal WPControls.Controls.RoundButton btnStart;
        
        internal WPControls.Controls.RoundButton btnStop;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/Classes/Controls/DownloadControl.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.btnStart = ((WPControls.Controls.RoundButton)(this.FindName("btnStart")));
            this.btnStop = ((WPControls.Controls.RoundButton)(this.FindName("btnStop")));
        }
    }
}

#pragma warning restore 1591
