#pragma warning disable 1591

namespace PocketFtpServer {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    
    
    public partial class EditIDTag : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Media.Animation.Storyboard RotateLogo;
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.Border image;
        
        internal System.Windows.Controls.TextBlock txtFileName;
        
        internal System.Windows.Controls.Grid ContentPanel;
        
        internal System.Windows.Controls.CheckBox cbTitle;
        
        internal System.Windows.Controls.TextBox txtTitle;
        
        internal System.Windows.Controls.CheckBox cbTrack;
        
        internal System.Windows.Controls.TextBox txtTrack;
        
        internal System.Windows.Controls.CheckBox cbArtist;
        
        internal System.Windows.Controls.TextBox txtArtist;
        
        internal System.Windows.Controls.CheckBox cbContributors;
        
        internal System.Windows.Controls.TextBox txtContributors;
        
        internal System.Windows.Controls.CheckBox cbAlbum;
        
        internal System.Windows.Controls.TextBox txtAlbum;
        
        internal System.Windows.Controls.CheckBox cbYear;
        
        internal System.Windows.Controls.TextBox txtYear;
        
        internal System.Windows.Controls.CheckBox cbGenres;
        
        internal Microsoft.Phone.Controls.ListPicker lstGenres;
        
        internal System.Windows.Controls.TextBox txtCustomGenre;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/EditIDTag.xaml", System.UriKind.Relative));
            this.RotateLogo = ((System.Windows.Media.Animation.Storyboard)(this.FindName("RotateLogo")));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.image = ((System.Windows.Controls.Border)(this.FindName("image")));
            this.txtFileName = ((System.Windows.Controls.TextBlock)(this.FindName("txtFileName")));
            this.ContentPanel = ((System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
            this.cbTitle = ((System.Windows.Controls.CheckBox)(this.FindName("cbTitle")));
            this.txtTitle = ((System.Windows.Controls.TextBox)(this.FindName("txtTitle")));
            this.cbTrack = ((System.Windows.Controls.CheckBox)(this.FindName("cbTrack")));
            this.txtTrack = ((System.Windows.Controls.TextBox)(this.FindName("txtTrack")));
            this.cbArtist = ((System.Windows.Controls.CheckBox)(this.FindName("cbArtist")));
            this.txtArtist = ((System.Windows.Controls.TextBox)(this.FindName("txtArtist")));
            this.cbContributors = ((System.Windows.Controls.CheckBox)(this.FindName("cbContributors")));
            this.txtContributors = ((System.Windows.Controls.TextBox)(this.FindName("txtContributors")));
            this.cbAlbum = ((System.Windows.Controls.CheckBox)(this.FindName("cbAlbum")));
            this.txtAlbum = ((System.Windows.Controls.TextBox)(this.FindName("txtAlbum")));
            this.cbYear = ((System.Windows.Controls.CheckBox)(this.FindName("cbYear")));
            this.txtYear = ((System.Windows.Controls.TextBox)(this.FindName("txtYear")));
            this.cbGenres = ((System.Windows.Controls.CheckBox)(this.FindName("cbGenres")));
            this.lstGenres = ((Microsoft.Phone.Controls.ListPicker)(this.FindName("lstGenres")));
            this.txtCustomGenre = ((System.Windows.Controls.TextBox)(this.FindName("txtCustomGenre")));
        }
    }
}

#pragma warning restore 1591
