#pragma warning disable 1591

namespace PocketFtpServer.Classes.Controls {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    
    
    public partial class SelectFileFromList : System.Windows.Controls.UserControl {
        
        internal System.Windows.Controls.Grid grid;
        
        internal System.Windows.Controls.TextBlock fileNameText;
        
        internal Microsoft.Phone.Controls.LongListSelector mainList;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/Classes/Controls/SelectFileFromList.xaml", System.UriKind.Relative));
            this.grid = ((System.Windows.Controls.Grid)(this.FindName("grid")));
            this.fileNameText = ((System.Windows.Controls.TextBlock)(this.FindName("fileNameText")));
            this.mainList = ((Microsoft.Phone.Controls.LongListSelector)(this.FindName("mainList")));
        }
    }
}

#pragma warning restore 1591
