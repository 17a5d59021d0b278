#pragma warning disable 1591

namespace PocketFtpServer {
    
    
    public partial class Settings : Microsoft.Phone.Controls.PhoneApplicationPage {
        
        internal System.Windows.Media.Animation.Storyboard RotateLogo;
        
        internal System.Windows.Controls.Grid LayoutRoot;
        
        internal System.Windows.Controls.Border logoImage;
        
        internal Microsoft.Phone.Controls.Pivot mainPivot;
        
        internal Microsoft.Phone.Controls.Primitives.ToggleSwitchButton tsbRunUnderLock;
        
        internal Microsoft.Phone.Controls.Primitives.ToggleSwitchButton tsbShowHidfdenFiles;
        
        internal Microsoft.Phone.Controls.Primitives.ToggleSwitchButton tsbDownloadBeforeOpen;
        
        internal Microsoft.Phone.Controls.Primitives.ToggleSwitchButton tsbShowThumbnails;
        
        internal Microsoft.Phone.Controls.Primitives.ToggleSwitchButton tsbAsGrid;
        
        internal Microsoft.Phone.Controls.Primitives.ToggleSwitchButton tsbUseHardKey;
        
        internal Microsoft.Phone.Controls.Primitives.ToggleSwitchButton tsbAskForExit;
        
        internal System.Windows.Controls.Slider sldVolume;
        
        internal System.Windows.Controls.TextBlock txtImageCache;
        
        internal System.Windows.Controls.TextBlock txtCacheSize;
        
        internal Microsoft.Phone.Controls.Primitives.ToggleSwitchButton lbsUsePassProtect;
        
        internal Microsoft.Phone.Controls.Primitives.ToggleSwitchButton lbsAskForPassWhenActivating;
        
        internal Microsoft.Phone.Controls.Primitives.ToggleSwitchButton tsbAutoStartDownload;
        
        internal Microsoft.Phone.Controls.Primitives.ToggleSwitchButton tsbUseScheduler;
        
        internal Microsoft.Phone.Controls.TimePicker startTime;
        
        internal Microsoft.Phone.Controls.TimePicker stopTime;
        
        internal Microsoft.Phone.Controls.Primitives.ToggleSwitchButton tsbFTPVFPhoto;
        
        internal Microsoft.Phone.Controls.Primitives.ToggleSwitchButton tsbFTPSDCard;
        
        internal Microsoft.Phone.Controls.Primitives.ToggleSwitchButton tsbFtpUseAuth;
        
        internal System.Windows.Controls.TextBox ftpUser;
        
        internal System.Windows.Controls.PasswordBox ftpPassword;
        
        internal Microsoft.Phone.Controls.ContextMenu contextMenu;
        
        internal System.Windows.Controls.TextBox smtpServer;
        
        internal Microsoft.Phone.Controls.Primitives.ToggleSwitchButton smtpUseSSL;
        
        internal System.Windows.Controls.TextBox smtpPort;
        
        internal System.Windows.Controls.TextBox smtpUsername;
        
        internal System.Windows.Controls.PasswordBox smtpPassword;
        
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/PocketFtpServer;component/Settings.xaml", System.UriKind.Relative));
            this.RotateLogo = ((System.Windows.Media.Animation.Storyboard)(this.FindName("RotateLogo")));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.logoImage = ((System.Windows.Controls.Border)(this.FindName("logoImage")));
            this.mainPivot = ((Microsoft.Phone.Controls.Pivot)(this.FindName("mainPivot")));
            this.tsbRunUnderLock = ((Microsoft.Phone.Controls.Primitives.ToggleSwitchButton)(this.FindName("tsbRunUnderLock")));
            this.tsbShowHidfdenFiles = ((Microsoft.Phone.Controls.Primitives.ToggleSwitchButton)(this.FindName("tsbShowHidfdenFiles")));
            this.tsbDownloadBeforeOpen = ((Microsoft.Phone.Controls.Primitives.ToggleSwitchButton)(this.FindName("tsbDownloadBeforeOpen")));
            this.tsbShowThumbnails = ((Microsoft.Phone.Controls.Primitives.ToggleSwitchButton)(this.FindName("tsbShowThumbnails")));
            this.tsbAsGrid = ((Microsoft.Phone.Controls.Primitives.ToggleSwitchButton)(this.FindName("tsbAsGrid")));
            this.tsbUseHardKey = ((Microsoft.Phone.Controls.Primitives.ToggleSwitchButton)(this.FindName("tsbUseHardKey")));
            this.tsbAskForExit = ((Microsoft.Phone.Controls.Primitives.ToggleSwitchButton)(this.FindName("tsbAskForExit")));
            this.sldVolume = ((System.Windows.Controls.Slider)(this.FindName("sldVolume")));
            this.txtImageCache = ((System.Windows.Controls.TextBlock)(this.FindName("txtImageCache")));
            this.txtCacheSize = ((System.Windows.Controls.TextBlock)(this.FindName("txtCacheSize")));
            this.lbsUsePassProtect = ((Microsoft.Phone.Controls.Primitives.ToggleSwitchButton)(this.FindName("lbsUsePassProtect")));
            this.lbsAskForPassWhenActivating = ((Microsoft.Phone.Controls.Primitives.ToggleSwitchButton)(this.FindName("lbsAskForPassWhenActivating")));
            this.tsbAutoStartDownload = ((Microsoft.Phone.Controls.Primitives.ToggleSwitchButton)(this.FindName("tsbAutoStartDownload")));
            this.tsbUseScheduler = ((Microsoft.Phone.Controls.Primitives.ToggleSwitchButton)(this.FindName("tsbUseScheduler")));
            this.startTime = ((Microsoft.Phone.Controls.TimePicker)(this.FindName("startTime")));
            this.stopTime = ((Microsoft.Phone.Controls.TimePicker)(this.FindName("stopTime")));
            this.tsbFTPVFPhoto = ((Microsoft.Phone.Controls.Primitives.ToggleSwitchButton)(this.FindName("tsbFTPVFPhoto")));
            this.tsbFTPSDCard = ((Microsoft.Phone.Controls.Primitives.ToggleSwitchButton)(this.FindName("tsbFTPSDCard")));
            this.tsbFtpUseAuth = ((Microsoft.Phone.Controls.Primitives.ToggleSwitchButton)(this.FindName("tsbFtpUseAuth")));
            this.ftpUser = ((System.Windows.Controls.TextBox)(this.FindName("ftpUser")));
            this.ftpPassword = ((System.Windows.Controls.PasswordBox)(this.FindName("ftpPassword")));
            this.contextMenu = ((Microsoft.Phone.Controls.ContextMenu)(this.FindName("contextMenu")));
            this.smtpServer = ((System.Windows.Controls.TextBox)(this.FindName("smtpServer")));
            this.smtpUseSSL = ((Microsoft.Phone.Controls.Primitives.ToggleSwitchButton)(this.FindName("smtpUseSSL")));
            this.smtpPort = ((System.Windows.Controls.TextBox)(this.FindName("smtpPort")));
            this.smtpUsername = ((System.Windows.Controls.TextBox)(this.FindName("smtpUsername")));
            this.smtpPassword = ((System.Windows.Controls.PasswordBox)(this.FindName("smtpPassword")));
        }
    }
}

#pragma warning restore 1591
