#pragma warning disable 1591

namespace PocketFtpServer {
    
    
    public partial class InternalPreview : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Media.Animation.Storyboard FlashButton;
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.Border searchBar;
        
        internal System.Windows.Controls.TextBox txtFind;
        
        internal C1.Phone.PdfViewer.C1PdfViewer pdfView;
        
        internal System.Windows.Controls.Image image;
        
        private bool _contentLoaded;
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/InternalPreview.xaml", System.UriKind.Relative));
            this.FlashButton = ((System.Windows.Media.Animation.Storyboard)(this.FindName("FlashButton")));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.searchBar = ((System.Windows.Controls.Border)(this.FindName("searchBar")));
            this.txtFind = ((System.Windows.Controls.TextBox)(this.FindName("txtFind")));
            this.pdfView = ((C1.Phone.PdfViewer.C1PdfViewer)(this.FindName("pdfView")));
            this.image = ((System.Windows.Controls.Image)(this.FindName("image")));
        }
    }
}

#pragma warning restore 1591
