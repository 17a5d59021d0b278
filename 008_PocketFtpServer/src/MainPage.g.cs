#pragma warning disable 1591

namespace PocketFtpServer {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Markup;
    using System.Windows.Media;
    
    
    public partial class MainPage : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.TextBlock txtTitle;
        
        internal System.Windows.Controls.TextBlock txtCurrent;
        
        internal System.Windows.Controls.Primitives.Popup sortMenu;
        
        internal System.Windows.Controls.ItemsControl sortList;
        
        internal Microsoft.Phone.Controls.LongListSelector lstFiles;
        
        internal Microsoft.Phone.Controls.ContextMenu multiContextMenu;
        
        internal System.Windows.Controls.Grid mainMenuPanel;
        
        internal Microsoft.Phone.Controls.LongListSelector lstMainMenu;
        
        internal Microsoft.Phone.Controls.ContextMenu contextMenu;
        
        internal System.Windows.Controls.Grid grid;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/MainPage.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.txtTitle = ((System.Windows.Controls.TextBlock)(this.FindName("txtTitle")));
            this.txtCurrent = ((System.Windows.Controls.TextBlock)(this.FindName("txtCurrent")));
            this.sortMenu = ((System.Windows.Controls.Primitives.Popup)(this.FindName("sortMenu")));
            this.sortList = ((System.Windows.Controls.ItemsControl)(this.FindName("sortList")));
            this.lstFiles = ((Microsoft.Phone.Controls.LongListSelector)(this.FindName("lstFiles")));
            this.multiContextMenu = ((Microsoft.Phone.Controls.ContextMenu)(this.FindName("multiContextMenu")));
            this.mainMenuPanel = ((System.Windows.Controls.Grid)(this.FindName("mainMenuPanel")));
            this.lstMainMenu = ((Microsoft.Phone.Controls.LongListSelector)(this.FindName("lstMainMenu")));
            this.contextMenu = ((Microsoft.Phone.Controls.ContextMenu)(this.FindName("contextMenu")));
            this.grid = ((System.Windows.Controls.Grid)(this.FindName("grid")));
        }
    }
}

#pragma warning restore 1591
