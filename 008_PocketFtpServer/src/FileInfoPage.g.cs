#pragma warning disable 1591

namespace PocketFtpServer {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    
    
    public partial class FileInfoPage : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Media.Animation.Storyboard RotateLogo;
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.Border image;
        
        internal System.Windows.Controls.TextBlock txtFileName;
        
        internal System.Windows.Controls.TextBlock txtFileSize;
        
        internal System.Windows.Controls.Grid ContentPanel;
        
        internal System.Windows.Controls.StackPanel AttributesPanel;
        
        internal System.Windows.Controls.CheckBox cbReadonly;
        
        internal System.Windows.Controls.CheckBox cbSystem;
        
        internal System.Windows.Controls.CheckBox cbHidden;
        
        internal Microsoft.Phone.Controls.LongListSelector additionalinfoList;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/FileInfoPage.xaml", System.UriKind.Relative));
            this.RotateLogo = ((System.Windows.Media.Animation.Storyboard)(this.FindName("RotateLogo")));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.image = ((System.Windows.Controls.Border)(this.FindName("image")));
            this.txtFileName = ((System.Windows.Controls.TextBlock)(this.FindName("txtFileName")));
            this.txtFileSize = ((System.Windows.Controls.TextBlock)(this.FindName("txtFileSize")));
            this.ContentPanel = ((System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
            this.AttributesPanel = ((System.Windows.Controls.StackPanel)(this.FindName("AttributesPanel")));
            this.cbReadonly = ((System.Windows.Controls.CheckBox)(this.FindName("cbReadonly")));
            this.cbSystem = ((System.Windows.Controls.CheckBox)(this.FindName("cbSystem")));
            this.cbHidden = ((System.Windows.Controls.CheckBox)(this.FindName("cbHidden")));
            this.additionalinfoList = ((Microsoft.Phone.Controls.LongListSelector)(this.FindName("additionalinfoList")));
        }
    }
}

#pragma warning restore 1591
