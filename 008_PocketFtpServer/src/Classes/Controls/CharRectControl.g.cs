#pragma warning disable 1591

namespace PocketFtpServer.Classes.Controls {
    
    
    public partial class CharRectControl : System.Windows.Controls.UserControl {
        
        internal System.Windows.Media.Animation.Storyboard TurnOff;
        
        internal System.Windows.Media.Animation.Storyboard TurnOn;
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Shapes.Rectangle rectangle;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/Classes/Controls/CharRectControl.xaml", System.UriKind.Relative));
            this.TurnOff = ((System.Windows.Media.Animation.Storyboard)(this.FindName("TurnOff")));
            this.TurnOn = ((System.Windows.Media.Animation.Storyboard)(this.FindName("TurnOn")));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.rectangle = ((System.Windows.Shapes.Rectangle)(this.FindName("rectangle")));
        }
    }
}

#pragma warning restore 1591
