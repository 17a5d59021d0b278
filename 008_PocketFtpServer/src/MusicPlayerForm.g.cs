#pragma warning disable 1591

namespace PocketFtpServer {
    
    
    public partial class MusicPlayerForm : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Media.Animation.Storyboard RotateLogo;
        
        internal System.Windows.Media.Animation.Storyboard TitleFly;
        
        internal System.Windows.Media.Animation.Storyboard TitleFlyIn;
        
        internal System.Windows.Media.Animation.Storyboard ArtistFly;
        
        internal System.Windows.Media.Animation.Storyboard ArtistFlyIn;
        
        internal System.Windows.Media.Animation.Storyboard AlbumFly;
        
        internal System.Windows.Media.Animation.Storyboard AlbumFlyIn;
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.Border image;
        
        internal System.Windows.Controls.Grid ContentPanel;
        
        internal System.Windows.Controls.TextBlock txtTitle;
        
        internal System.Windows.Controls.TextBlock txtArtist;
        
        internal System.Windows.Controls.TextBlock txtAlbum;
        
        internal System.Windows.Controls.Image imgArtist;
        
        internal System.Windows.Controls.TextBlock txtPosition;
        
        internal System.Windows.Controls.Slider sldPosition;
        
        internal WPControls.Controls.RoundButton btnPrev;
        
        internal WPControls.Controls.RoundButton btnPlay;
        
        internal WPControls.Controls.RoundButton btnStop;
        
        internal WPControls.Controls.RoundButton btnNext;
        
        private bool _contentLoaded;
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/MusicPlayerForm.xaml", System.UriKind.Relative));
            this.RotateLogo = ((System.Windows.Media.Animation.Storyboard)(this.FindName("RotateLogo")));
            this.TitleFly = ((System.Windows.Media.Animation.Storyboard)(this.FindName("TitleFly")));
            this.TitleFlyIn = ((System.Windows.Media.Animation.Storyboard)(this.FindName("TitleFlyIn")));
            this.ArtistFly = ((System.Windows.Media.Animation.Storyboard)(this.FindName("ArtistFly")));
            this.ArtistFlyIn = ((System.Windows.Media.Animation.Storyboard)(this.FindName("ArtistFlyIn")));
            this.AlbumFly = ((System.Windows.Media.Animation.Storyboard)(this.FindName("AlbumFly")));
            this.AlbumFlyIn = ((System.Windows.Media.Animation.Storyboard)(this.FindName("AlbumFlyIn")));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.image = ((System.Windows.Controls.Border)(this.FindName("image")));
            this.ContentPanel = ((System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
            this.txtTitle = ((System.Windows.Controls.TextBlock)(this.FindName("txtTitle")));
            this.txtArtist = ((System.Windows.Controls.TextBlock)(this.FindName("txtArtist")));
            this.txtAlbum = ((System.Windows.Controls.TextBlock)(this.FindName("txtAlbum")));
            this.imgArtist = ((System.Windows.Controls.Image)(this.FindName("imgArtist")));
            this.txtPosition = ((System.Windows.Controls.TextBlock)(this.FindName("txtPosition")));
            this.sldPosition = ((System.Windows.Controls.Slider)(this.FindName("sldPosition")));
            this.btnPrev = ((WPControls.Controls.RoundButton)(this.FindName("btnPrev")));
            this.btnPlay = ((WPControls.Controls.RoundButton)(this.FindName("btnPlay")));
            this.btnStop = ((WPControls.Controls.RoundButton)(this.FindName("btnStop")));
            this.btnNext = ((WPControls.Controls.RoundButton)(this.FindName("btnNext")));
        }
    }
}

#pragma warning restore 1591
