/*
 * Lets the user pick a cloud storage service and add it as a file system provider. Each tap
 * handler builds a provider with a new Guid, then asks StaticDB.SetName to name it. If that
 * returns true, it shows a wait box and calls GetItems(false) to prove the link works. Only a
 * connected provider is passed to AddNewProvider, which registers it with StaticDB and leaves the
 * page. A failed connection keeps the user here with an error message.
 */
using System;
using Microsoft.Phone.Controls;
using Windows.Storage;
using Windows.Storage.Streams;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;
using WPTcpConnections.FileSystemProviders.Yandex;
using WPTcpConnections.FileSystemProviders.Dropbox;
using PocketFtpServer.Classes;
using PocketFtpServer.Resources;
using System.Windows;
using PocketFtpServer.Classes.UIClasses;

namespace PocketFtpServer
{
    public partial class AddProvider : PhoneApplicationPage
    {
        public AddProvider()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The RotateLogo storyboard starts each time the page raises Loaded, including when the
        /// user navigates back to it.
        /// </summary>
        private void PhoneApplicationPage_Loaded_1(object sender, RoutedEventArgs e)
        {
            RotateLogo.Begin();
        }

        /// <summary>
        /// Adds a SkyDrive provider using the two sign-in and update scopes. The display text is
        /// passed twice, and the Guid gives the new entry its identity.
        /// </summary>
        private async void skyTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var sky = new SkydriveProvider("YOUR_SKYDRIVE_CLIENT_ID", "YOUR_SKYDRIVE_CLIENT_SECRET",
                new string[] { "wl.signin", "wl.skydrive_update" }, AppResources.txt_Authorizing, AppResources.txt_Authorizing, "", Guid.NewGuid());
            // When SetName returns false, the method ends at once, with no network call and
            // nothing stored.
            if (await StaticDB.SetName(AppResources.txt_myskydrive, sky))
            {
                // The wait box is shown before the request and dismissed after it, so the user
                // cannot start a second tap while the first is pending.
                var wait = MBStatic.ShowWait(false);
                await sky.GetItems(false);
                wait.Dismiss();

                // GetItems does not report success itself, so the result comes from IsConnected
                // after the listing call.
                if (sky.IsConnected())
                    AddNewProvider(sky);
                else
                    await MBStatic.ShowError(AppResources.txt_connectionunsuccessfu);
            }
        }

        /// <summary>
        /// Shared by every tap handler, and reached only after IsConnected was true.
        /// </summary>
        private void AddNewProvider(BaseFileSystemProvider provider)
        {
            StaticDB.AddNewProvider(provider);
            // Leaving the page only here means a failed or declined attempt never closes it.
            NavigationService.GoBack();
        }

        /// <summary>
        /// Same flow as skyTap, for a Box provider, which takes no scope list.
        /// </summary>
        private async void boxTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var box = new BoxProvider("YOUR_BOX_CLIENT_ID", 
                "YOUR_BOX_CLIENT_SECRET",
                AppResources.txt_Authorizing, "", Guid.NewGuid());
            if (await StaticDB.SetName(AppResources.txt_mybox, box))
            {
                var wait = MBStatic.ShowWait(false);
                await box.GetItems(false);
                wait.Dismiss();
                if (box.IsConnected())
                    AddNewProvider(box);
                else
                    await MBStatic.ShowError(AppResources.txt_connectionunsuccessfu);
            }
        }

        /// <summary>
        /// Same flow, for a Yandex provider named from txt_myyandexdisk.
        /// </summary>
        private async void yandexTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var yad = new YandexProvider("YOUR_YANDEX_CLIENT_ID", "YOUR_YANDEX_CLIENT_SECRET", AppResources.txt_Authorizing, "", Guid.NewGuid());
            if (await StaticDB.SetName(AppResources.txt_myyandexdisk, yad))
            {
                var wait = MBStatic.ShowWait(false);
                await yad.GetItems(false);
                wait.Dismiss();
                if (yad.IsConnected())
                    AddNewProvider(yad);
                else
                    await MBStatic.ShowError(AppResources.txt_connectionunsuccessfu);
            }
        }

        /// <summary>
        /// Same flow, for a Dropbox provider built from an app key and secret.
        /// </summary>
        private async void dropTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var dropbox = new DropboxProvider("YOUR_DROPBOX_APP_KEY", "YOUR_DROPBOX_APP_SECRET", AppResources.txt_Authorizing, "", Guid.NewGuid());
            if (await StaticDB.SetName(AppResources.txt_mydropbox, dropbox))
            {
                var wait = MBStatic.ShowWait(false);
                await dropbox.GetItems(false);
                wait.Dismiss();
                if (dropbox.IsConnected())
                    AddNewProvider(dropbox);
                else
                    await MBStatic.ShowError(AppResources.txt_connectionunsuccessfu);
            }
        }

        private async void driveTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Unlike the other providers, this constructor takes no display-text argument, only
            // the two credentials, a string and a Guid.
            var gdrive = new WPTcpConnections.FileSystemProviders.GoogleDrive.GoogleDriveProvider("YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com",
               "YOUR_GOOGLE_CLIENT_SECRET", "", Guid.NewGuid());
            if (await StaticDB.SetName(AppResources.txt_mygdrive, gdrive))
            {
                var wait = MBStatic.ShowWait(false);
                await gdrive.GetItems(false);
                wait.Dismiss();
                if (gdrive.IsConnected())
                    AddNewProvider(gdrive);
                else
                    await MBStatic.ShowError(AppResources.txt_connectionunsuccessfu);
            }
        }

        /// <summary>
        /// Same flow, for a Copy provider built from a consumer key and secret.
        /// </summary>
        private async void copyTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var copy = new WPTcpConnections.FileSystemProviders.CopyProvider.CopyFileProvider("YOUR_COPY_CONSUMER_KEY", "YOUR_COPY_CONSUMER_SECRET",
                AppResources.txt_Authorizing, "", Guid.NewGuid());
            // The name passed to SetName here is an empty string rather than a resource text.
            if (await StaticDB.SetName("", copy))
            {
                var wait = MBStatic.ShowWait(false);
                await copy.GetItems(false);
                wait.Dismiss();
                if (copy.IsConnected())
                    AddNewProvider(copy);
                else
                    await MBStatic.ShowError(AppResources.txt_connectionunsuccessfu);
            }
        }
    }
}
