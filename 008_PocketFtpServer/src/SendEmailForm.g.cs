#pragma warning disable 1591

namespace PocketFtpServer {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    
    
    public partial class SendEmailForm : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Media.Animation.Storyboard RotateLogo;
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.Border logoImage;
        
        internal System.Windows.Controls.Grid ContentPanel;
        
        internal Telerik.Windows.Controls.RadTextBox txtRecipient;
        
        internal Telerik.Windows.Controls.RadTextBox txtSubject;
        
        internal Telerik.Windows.Controls.RadTextBox txtMessage;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/SendEmailForm.xaml", System.UriKind.Relative));
            this.RotateLogo = ((System.Windows.Media.Animation.Storyboard)(this.FindName("RotateLogo")));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.logoImage = ((System.Windows.Controls.Border)(this.FindName("logoImage")));
            this.ContentPanel = ((System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
            this.txtRecipient = ((Telerik.Windows.Controls.RadTextBox)(this.FindName("txtRecipient")));
            this.txtSubject = ((Telerik.Windows.Controls.RadTextBox)(this.FindName("txtSubject")));
            this.txtMessage = ((Telerik.Windows.Controls.RadTextBox)(this.FindName("txtMessage")));
        }
    }
}

#pragma warning restore 1591
