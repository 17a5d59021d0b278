#pragma warning disable 1591

namespace PocketFtpServer {
    
    
    /// <summary>
    /// AboutBox
    /// </summary>
    public partial class AboutBox : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        /// <summary>
        /// RotateLogo Storyboard
        /// </summary>
        internal System.Windows.Media.Animation.Storyboard RotateLogo;
        
        /// <summary>
        /// LayoutRoot Grid
        /// </summary>
        internal System.Windows.Controls.Grid LayoutRoot;
        
        /// <summary>
        /// logoImage Border
        /// </summary>
        internal System.Windows.Controls.Border logoImage;
        
        /// <summary>
        /// ContentPanel Grid
        /// </summary>
        internal System.Windows.Controls.Grid ContentPanel;
        
        /// <summary>
        /// txtVersion TextBlock
        /// </summary>
        internal System.Windows.Controls.TextBlock txtVersion;
        
        /// <summary>
        /// btnBuy Button
        /// </summary>
        internal System.Windows.Controls.Button btnBuy;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/AboutBox.xaml", System.UriKind.Relative));
            this.RotateLogo = ((System.Windows.Media.Animation.Storyboard)(this.FindName("RotateLogo")));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.logoImage = ((System.Windows.Controls.Border)(this.FindName("logoImage")));
            this.ContentPanel = ((System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
            this.txtVersion = ((System.Windows.Controls.TextBlock)(this.FindName("txtVersion")));
            this.btnBuy = ((System.Windows.Controls.Button)(this.FindName("btnBuy")));
        }
    }
}

#pragma warning restore 1591
