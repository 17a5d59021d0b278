#pragma warning disable 1591

namespace PocketFtpServer.Classes.Controls {
    
    
    public partial class GetUserPass : System.Windows.Controls.UserControl {
        
        internal System.Windows.Media.Animation.Storyboard FlashAnim;
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.TextBlock txtEnterPass;
        
        internal System.Windows.Controls.StackPanel chPanel;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/Classes/Controls/GetUserPass.xaml", System.UriKind.Relative));
            this.FlashAnim = ((System.Windows.Media.Animation.Storyboard)(this.FindName("FlashAnim")));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.txtEnterPass = ((System.Windows.Controls.TextBlock)(this.FindName("txtEnterPass")));
            this.chPanel = ((System.Windows.Controls.StackPanel)(this.FindName("chPanel")));
        }
    }
}

#pragma warning restore 1591
