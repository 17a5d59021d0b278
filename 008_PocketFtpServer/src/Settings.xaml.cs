/*
 * Settings page that copies the values of the shared application settings object into its
 * controls, lets the user edit them and writes them back. The controls are filled on the first
 * navigation to the page, and SaveSettings validates and stores them both when the save button is
 * pressed and whenever the page is left. It also shows and clears the sizes of the HTTP cache
 * folders. The password-protection toggle prompts for a new or the current passcode, and the
 * _isInternalChange flag keeps the page's own toggle changes from opening those prompts again.
 */
using System;
using System.ComponentModel;
using System.IO;
using Windows.Storage;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PocketFtpServer.Classes;
using System.Windows;
using System.Windows.Controls;
using PocketFtpServer.Classes.Controls;
using PocketFtpServer.Resources;

namespace PocketFtpServer
{
    public partial class Settings : PhoneApplicationPage
    {
        /// <summary>
        /// Ensures the controls are filled from settings only once per page instance.
        /// </summary>
        private bool _isLoaded;
        /// <summary>
        /// Set just before code changes lbsUsePassProtect, so that the Checked or Unchecked handler
        /// it raises returns at once and clears the flag instead of prompting the user.
        /// </summary>
        private bool _isInternalChange = false;
        /// <summary>
        /// Passcode that SaveSettings writes to AppPassword; it is empty while protection is off or
        /// while a new passcode has not yet been entered.
        /// </summary>
        string _enteredPasscode = "";
        public Settings()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Later visits skip LoadSettings, so edits not yet saved stay in the controls, while
            // the cache sizes are still refreshed on every visit.
            if (!_isLoaded)
            {
                _isLoaded = true;
                LoadSettings();
            }
            LoadAdditionalInfo();
            base.OnNavigatedTo(e);
            RotateLogo.Begin();
        }

        /// <summary>
        /// Fire-and-forget: the sizes appear after the awaits finish, once the method has already
        /// returned to the caller.
        /// </summary>
        private async void LoadAdditionalInfo()
        {
            var size = await StaticDB.GetFolderSize(Path.Combine(ApplicationData.Current.LocalFolder.Path, "httpCache"));
            // Divides by 1024 and then by 1000, so a returned value of 2,048,000 is shown as "2.00
            // Mb".
            txtCacheSize.Text = string.Format("{0:F2} Mb", size / 1024.00 / 1000.00);
            size = await StaticDB.GetFolderSize(Path.Combine(ApplicationData.Current.LocalFolder.Path, "httpCache", "img"));
            txtImageCache.Text = string.Format("{0:F2} Mb", size / 1024.00 / 1000.00);
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // The result is ignored here: if validation fails, an error is shown and nothing is
            // stored, but navigation still goes ahead.
            SaveSettings();
            // Records in the application state that navigation has left this page.
            PhoneApplicationService.Current.State["fromSetup"] = 1;
            base.OnNavigatedFrom(e);
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            base.OnBackKeyPress(e);
        }




        private void LoadSettings()
        {
            PocketFtpServer.Classes.AppSettings settings = (Application.Current as App).Settings;
            tsbShowThumbnails.IsChecked = settings.FBShowThumbnails;
            tsbAsGrid.IsChecked = settings.FBShowAsGrid;
            tsbShowHidfdenFiles.IsChecked = settings.ShowHiddenFiles;
            // Keeps the same rule as the thumbnail toggle handlers: the grid option is off and
            // disabled whenever thumbnails are off.
            if (!tsbShowThumbnails.IsChecked.Value)
            {
                tsbAsGrid.IsChecked = false;
                tsbAsGrid.IsEnabled = false;
            }
            tsbFtpUseAuth.IsChecked = settings.FTPUseAuth;
            tsbUseHardKey.IsChecked = settings.FBUseBackButton;
            tsbRunUnderLock.IsChecked = settings.FTPRunUnderLock;
            ftpUser.Text = settings.FTPUser;
            ftpPassword.Password = settings.FTPPass;
            sldVolume.Value = settings.VideoVolumeLevel;
            tsbFTPVFPhoto.IsChecked = settings.FTPVFPhoto;
            tsbAskForExit.IsChecked = settings.AskForExit;
            tsbAutoStartDownload.IsChecked = settings.AutoStartDownloads;
            tsbUseScheduler.IsChecked = settings.UseScheduler;
            tsbDownloadBeforeOpen.IsChecked = settings.ClearTempFolderOnOpen;
            tsbFTPSDCard.IsChecked = settings.FTPSDCard;
            startTime.Value = settings.StartTime;
            stopTime.Value = settings.StopTime;


            smtpPassword.Password = settings.SmtpPassword;
            smtpPort.Text = settings.SmtpPort.ToString();
            smtpServer.Text = settings.SmtpServer;
            smtpUsername.Text = settings.SmtpUsername;
            smtpUseSSL.IsChecked = settings.SmtpUseSSL;

            // Checking the toggle raises lbsUsePassProtect_Checked, so the flag is set first;
            // otherwise loading a protected setup would ask the user for a new passcode.
            if (settings.IsPasProtected)
            {
                _isInternalChange = true;
                lbsUsePassProtect.IsChecked = true;
            }
            lbsAskForPassWhenActivating.IsChecked = settings.AskForPassWhenBack;
            _enteredPasscode = settings.AppPassword;

        }

        private void ApplicationBarIconButton_Click_1(object sender, EventArgs e)
        {
            // Navigating back also runs OnNavigatedFrom, so valid settings are saved twice on this
            // path.
            if (SaveSettings())
            {
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Both checks come before any assignment, so a failed validation leaves the stored
        /// settings untouched and returns false.
        /// </summary>
        private bool SaveSettings()
        {
            if (tsbFtpUseAuth.IsChecked.Value)
            {
                // A user name and password are only required when FTP authentication is on.
                if (string.IsNullOrEmpty(ftpUser.Text) || string.IsNullOrEmpty(ftpPassword.Password))
                {
                    this.ShowError("Please enter user name and password!");
                    return false;
                }
            }

            int port = 0;
            if (!Int32.TryParse(smtpPort.Text, out port))
            {
                this.ShowError("Server port is invalid");
                return false;
            }

            PocketFtpServer.Classes.AppSettings settings = (Application.Current as App).Settings;
            settings.FBShowThumbnails = tsbShowThumbnails.IsChecked.Value;
            settings.FBShowAsGrid = tsbAsGrid.IsChecked.Value;
            settings.FTPUseAuth = tsbFtpUseAuth.IsChecked.Value;
            settings.FBUseBackButton = tsbUseHardKey.IsChecked.Value;
            settings.ShowHiddenFiles = tsbShowHidfdenFiles.IsChecked.Value;
            settings.FTPVFPhoto = tsbFTPVFPhoto.IsChecked.Value;
            settings.FTPUser = ftpUser.Text;
            settings.FTPPass = ftpPassword.Password;
            settings.FTPRunUnderLock = tsbRunUnderLock.IsChecked.Value;
            settings.VideoVolumeLevel = (int)sldVolume.Value;
            settings.AskForExit = tsbAskForExit.IsChecked.Value;
            settings.AutoStartDownloads = tsbAutoStartDownload.IsChecked.Value;
            settings.UseScheduler = tsbUseScheduler.IsChecked.Value;
            settings.StartTime = startTime.Value.Value;
            settings.StopTime = stopTime.Value.Value;
            settings.ClearTempFolderOnOpen = tsbDownloadBeforeOpen.IsChecked.Value;
            settings.FTPSDCard = tsbFTPSDCard.IsChecked.Value;
            settings.SmtpPassword = smtpPassword.Password;
            // Parses the same text that TryParse has already accepted above.
            settings.SmtpPort = int.Parse(smtpPort.Text);
            settings.SmtpServer = smtpServer.Text;
            settings.SmtpUsername = smtpUsername.Text;
            settings.SmtpUseSSL = smtpUseSSL.IsChecked.Value;
            // The passcode and the protection flag are written as a pair from the page's own
            // state, not re-read from the settings.
            settings.AppPassword = _enteredPasscode;
            settings.IsPasProtected = lbsUsePassProtect.IsChecked.Value;
            settings.AskForPassWhenBack = lbsAskForPassWhenActivating.IsChecked.Value;
            settings.SaveSettings();
            return true;
        }

        
        private async void ShowError(string message)
        {
            await MBStatic.ShowError(message, false);
        }

        private void hotmailClick(object sender, RoutedEventArgs e)
        {
            // Each provider preset fills in the server, port and SSL choice and clears any
            // credentials already entered, so the user has to type the account name and password
            // again.
            smtpPort.Text = "587";
            smtpServer.Text = "smtp.live.com";
            smtpUseSSL.IsChecked = false;
            smtpUsername.Text = "";
            smtpPassword.Password = "";
        }

        private void gmailClick(object sender, RoutedEventArgs e)
        {
            // This preset and the ones after it use port 465 with SSL checked, while the one above
            // uses port 587 without SSL.
            smtpPort.Text = "465";
            smtpServer.Text = "smtp.gmail.com";
            smtpUseSSL.IsChecked = true;
            smtpUsername.Text = "";
            smtpPassword.Password = "";
        }

        private void showMenuClick(object sender, RoutedEventArgs e)
        {
            contextMenu.IsOpen = true;
        }

        private void tsbShowThumbnails_Checked(object sender, RoutedEventArgs e)
        {
            tsbAsGrid.IsEnabled = true;
        }

        private void tsbShowThumbnails_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unchecking thumbnails also unchecks grid mode, so SaveSettings never stores grid on
            // with thumbnails off.
            tsbAsGrid.IsEnabled = false;
            tsbAsGrid.IsChecked = false;
        }

        private void yahooClick(object sender, RoutedEventArgs e)
        {
            smtpPort.Text = "465";
            smtpServer.Text = "smtp.mail.yahoo.com";
            smtpUseSSL.IsChecked = true;
            smtpUsername.Text = "";
            smtpPassword.Password = "";
        }

        private void yandexClick(object sender, RoutedEventArgs e)
        {
            smtpPort.Text = "465";
            smtpServer.Text = "smtp.yandex.com";
            smtpUseSSL.IsChecked = true;
            smtpUsername.Text = "";
            smtpPassword.Password = "";
        }

        private void ramblerClick(object sender, RoutedEventArgs e)
        {
            smtpPort.Text = "465";
            smtpServer.Text = "smtp.rambler.ru";
            smtpUseSSL.IsChecked = true;
            smtpUsername.Text = "";
            smtpPassword.Password = "";
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DirectoryInfo info = new DirectoryInfo(ApplicationData.Current.LocalFolder.Path);
                FileInfo[] files = info.GetFiles("*.cfg");
                foreach (var item in files)
                {
                    // Only zero-length .cfg files in the local folder are deleted, and a failure
                    // to delete one of them is ignored so the rest are still tried.
                    if (!item.Attributes.HasFlag(FileAttributes.Directory) && item.Length <= 0)
                    {
                        try
                        {
                            item.Delete();
                        }
                        catch
                        {

                        }
                    }
                }
                // If this recursive delete throws, for example because the folder is missing, the
                // outer catch swallows it and the displayed sizes are not refreshed.
                Directory.Delete(Path.Combine(ApplicationData.Current.LocalFolder.Path, "httpCache"), true);
                LoadAdditionalInfo();
            }
            catch
            {
            }
        }

        private async void lbsUsePassProtect_Checked(object sender, RoutedEventArgs e)
        {
            // Consumes the flag set by LoadSettings or by the Unchecked handler when it reverts
            // the toggle.
            if (_isInternalChange)
            {
                _isInternalChange = false;
                return;
            }
            // The old passcode is dropped before the prompt, so a cancelled prompt leaves
            // protection off and the passcode empty.
            _enteredPasscode = "";
            var ctrl = new GetUserPass();
            var pass = await ctrl.GetNewPassword(AppResources.txt_Password, AppResources.txt_RepeatPassword, 4);
            if (pass == null)
            {
                // Reverting to unchecked would raise the Unchecked handler, and the flag keeps it
                // from asking for the old passcode.
                this._isInternalChange = true;
                lbsUsePassProtect.IsChecked = false;
            }
            else
            {
                this._enteredPasscode = pass;
            }
        }

        private async void lbsUsePassProtect_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_isInternalChange)
            {
                _isInternalChange = false;
                return;
            }
            var ctrl = new GetUserPass();
            // Turning protection off requires the current passcode to be entered correctly.
            var isOk = await ctrl.GetPassword(_enteredPasscode, AppResources.txt_Password, 3);
            if (isOk)
            {
                _enteredPasscode = "";
            }
            else
            {
                // On failure the toggle is put back on, with the flag set so the Checked handler
                // does not ask for a new passcode.
                this._isInternalChange = true;
                lbsUsePassProtect.IsChecked = true;
            }
        }

    }
}
