#pragma warning disable 1591

namespace PocketFtpServer {
    
    
    public partial class PicView : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Controls.Grid ContentPanel;
        
        internal System.Windows.Controls.Grid myImageView;
        
        internal System.Windows.Controls.Border img1;
        
        internal System.Windows.Controls.Border img2;
        
        internal System.Windows.Controls.Border img3;
        
        internal System.Windows.Controls.Primitives.ViewportControl viewport;
        
        internal System.Windows.Controls.Canvas canvas;
        
        internal System.Windows.Controls.Image TestImage;
        
        internal System.Windows.Media.ScaleTransform xform;
        
        internal Microsoft.Phone.Controls.MediaViewer mediaView;
        
        private bool _contentLoaded;
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/PicView.xaml", System.UriKind.Relative));
            this.ContentPanel = ((System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
            this.myImageView = ((System.Windows.Controls.Grid)(this.FindName("myImageView")));
            this.img1 = ((System.Windows.Controls.Border)(this.FindName("img1")));
            this.img2 = ((System.Windows.Controls.Border)(this.FindName("img2")));
            this.img3 = ((System.Windows.Controls.Border)(this.FindName("img3")));
            this.viewport = ((System.Windows.Controls.Primitives.ViewportControl)(this.FindName("viewport")));
            this.canvas = ((System.Windows.Controls.Canvas)(this.FindName("canvas")));
            this.TestImage = ((System.Windows.Controls.Image)(this.FindName("TestImage")));
            this.xform = ((System.Windows.Media.ScaleTransform)(this.FindName("xform")));
            this.mediaView = ((Microsoft.Phone.Controls.MediaViewer)(this.FindName("mediaView")));
        }
    }
}

#pragma warning restore 1591
