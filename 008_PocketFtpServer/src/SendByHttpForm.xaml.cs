/*
 * Serves one file over HTTP while the page is shown and can pass its address to a nearby phone by
 * NFC. Opening the page starts a server on port 8080 whose handler answers the root path with
 * App.FileToSendBT, and the shown address is kept in shareUrl. Turning the NFC switch on
 * subscribes to the proximity device. The next device to arrive gets shareUrl as a URI message,
 * and the subscription is then dropped. Leaving the page closes the server and drops the
 * subscription.
 */
using PocketFtpServer.Resources;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using WPTcpConnections;
using WPTcpConnections.Http;
using Microsoft.Phone.Controls;
using WPTcpConnections.FileSystemProviders;
using Windows.Networking.Proximity;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;

namespace PocketFtpServer
{
    public partial class SendByHttp : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        /// <summary>
        /// Created on each navigation to the page and set back to null when leaving it.
        /// </summary>
        WPTcpConnections.Http.HttpServer server;
        private ProximityDevice device;
        /// <summary>
        /// True once DeviceArrived has been subscribed; stopShare detaches only while it is set.
        /// </summary>
        private bool _isShareEnabled;
        /// <summary>
        /// Set while a URI message is being published, so further arrivals are ignored until it has
        /// gone out.
        /// </summary>
        private bool _sending;
        private long _messageId;

        /// <summary>
        /// Stays empty if the server failed to start.
        /// </summary>
        string shareUrl="";

        public SendByHttp()
        {
            InitializeComponent();

            // The switch is usable only when a default proximity device exists and the device
            // selector contains this identifier; otherwise it stays disabled.
            if (ProximityDevice.GetDefault() == null || !ProximityDevice.GetDeviceSelector().Contains("{FB3842CD-9E2A-4F83-8FCC-4B0761139AE9}"))
            {
                tsNFC.IsEnabled = false;
            }
            else
            {
                if (((App)Application.Current).Settings.FSByNFC)
                {
                    tsNFC.IsChecked = true;
                }
            }
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                // The handler is attached before Start, so no request arrives unseen. Any failure
                // here leaves shareUrl empty and the page still appears.
                server = new HttpServer(1, 1024 * 64);
                server.TextReceived += server_TextReceived;
                server.Start(new System.Net.IPEndPoint(IPAddress.Any, 8080));

                infoTextBlock.Text = "http://" + server.LocalEndpoint.ToString();
                shareUrl = infoTextBlock.Text;
            }
            catch
            {

            }

            base.OnNavigatedTo(e);
            RotateLogo.Begin();
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            if (server != null)
            {
                server.CloseServer();
                server = null;
            }

            stopShare();

            base.OnNavigatedFrom(e);
        }

        private async void server_TextReceived(object sender, HttpDataReceivedEventArgs e)
        {
            try
            {
                // The local variable hides the field, so the reply goes through the server that
                // raised the event even after the field has been cleared.
                var server = sender as HttpServer;
                // Only the root path serves the file; any other path, such as /favicon.ico, gets a
                // 404.
                if (e.HttpRequest.URL == "/")
                {
                    var fileItem = App.FileToSendBT;
                    var file = await fileItem.Owner.OpenRead(fileItem);
                    // A null stream from the provider is answered with a 500 instead of the file.
                    if (file != null)
                    {
                        var response = new WPTcpConnections.Http.Messages.HttpFileResponse("HTTP/1.1", "200", "OK");
                        response.SetFileStream(file, fileItem.Name);
                        server.SendMessage(response, e.e);
                    }
                    else
                    {
                        var err = new WPTcpConnections.Http.Messages.HttpErrorResponse("HTTP/1.1", "500", "Server error. Access to file has been blocked");
                        server.SendMessage(err, e.e);
                    }
                }
                else
                {
                    var err = new WPTcpConnections.Http.Messages.HttpErrorResponse("HTTP/1.1", "404", "Not found");
                    server.SendMessage(err, e.e);
                }
            }
            catch
            {

            }
        }

        private async void tsNFC_Checked(object sender, RoutedEventArgs e)
        {

            ((App)Application.Current).Settings.FSByNFC = true;
            ((App)Application.Current).Settings.SaveSettings();

            bool hasError=false;
            try
            {
                // If GetDefault returns null, subscribing throws, hasError is set and the message
                // below is shown; _isShareEnabled then stays false.
                device = ProximityDevice.GetDefault();
                device.DeviceArrived += device_DeviceArrived;
                _isShareEnabled = true;
            }
            catch
            {
                hasError = true;
            }
            if (hasError)
            {
                await PocketFtpServer.Classes.MBStatic.ShowError(AppResources.txt_UnableToTurnOnNfc, false);
            }
        }

        private void device_DeviceArrived(ProximityDevice sender)
        {
            // Only one publish runs at a time: arrivals during a pending send return at once.
            if (_sending)
            {
                return;
            }
            _sending = true;

            try
            {
                // The callback runs once the message has been transmitted. It clears the flag,
                // withdraws the message and unsubscribes through the dispatcher, so the URL goes
                // to one device until the switch is turned on again.
                this._messageId = sender.PublishUriMessage(new Uri(shareUrl), (a, b) =>
                {
                    _sending = false;

                    a.StopPublishingMessage(this._messageId);

                    base.Dispatcher.BeginInvoke(() => this.stopShare());
                });
            }
            catch
            {

            }
        }

        private void tsNFC_Unchecked(object sender, RoutedEventArgs e)
        {
            ((App)Application.Current).Settings.FSByNFC = false;
            ((App)Application.Current).Settings.SaveSettings();
            // Runs before the flag is cleared, because stopShare detaches only while the flag is
            // true.
            stopShare();
            this._isShareEnabled = false;
        }

        /// <summary>
        /// Detaching only when sharing was enabled avoids touching a device that was never
        /// subscribed. Unchecking clears the flag after calling this.
        /// </summary>
        private void stopShare()
        { 
            if (this._isShareEnabled && (this.device != null))
            {
                // A new delegate for the same method and instance compares equal to the one that
                // was added, so this removes it.
                this.device.DeviceArrived -= new DeviceArrivedEventHandler(this.device_DeviceArrived);
            }
        }
    }
}
