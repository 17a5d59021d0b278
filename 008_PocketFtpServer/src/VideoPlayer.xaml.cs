/*
 * Plays the video held in StaticDB.editItem, and the item's storage provider decides how the
 * player gets it. Windows and photo storage items play from a file URI and isolated storage items
 * from a stream. For any other provider, a loopback HTTP relay forwards each of the player's
 * requests to the provider's direct link. OnNavigatedFrom saves the playback position in the
 * application state and closes the relay, and OnNavigatedTo restores that position. Volume changes
 * are saved to the app settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PocketFtpServer.Classes;
using WPTcpConnections;
using WPTcpConnections.FileSystemProviders;
using WPTcpConnections.Http;
using WPTcpConnections.Http.Messages;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.PlayerFramework;
using System.IO.IsolatedStorage;

namespace PocketFtpServer
{
    public partial class VideoPlayer : PhoneApplicationPage
    {
        /// <summary>
        /// Loopback relay, created in OnNavigatedTo only for providers without a local file, and
        /// closed and cleared in OnNavigatedFrom.
        /// </summary>
        HttpServer server = null;
        /// <summary>
        /// Remote URL the relay forwards to; it is set before the player's Source so the first
        /// relayed request finds it.
        /// </summary>
        string webLink = null;
        public VideoPlayer()
        {
            InitializeComponent();
        }

        async protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            mediaElement1.AutoPlay = true;
                // The provider type picks one of three ways to hand the video to the player.
                if (StaticDB.editItem.fsItem.Owner.TypeID == AllProviders.WindowsProvider || StaticDB.editItem.fsItem.Owner.TypeID == AllProviders.PhotoStorage)
                {
                    
                    mediaElement1.Source = new Uri("file://" + StaticDB.editItem.fsItem.OSFullPath, UriKind.RelativeOrAbsolute);
                }
                else if (StaticDB.editItem.fsItem.Owner.TypeID == AllProviders.IsoStorage)
                {
                    using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // Isolated storage paths use forward slashes, so the backslashes in the
                        // item's path are converted.
                        IsolatedStorageFileStream stream = new IsolatedStorageFileStream(StaticDB.editItem.fsItem.FullPath.Replace('\\', '/'),
                            FileMode.Open, iso);
                        mediaElement1.SetSource(stream);
                    }
                }
                else
                {
                    if (server == null)
                    {
                        try
                        {
                            server = new HttpServer(25, 65536);
                            server.TextReceived += server_TextReceived;
                            // Listens on loopback only, so only the phone itself can reach the
                            // relay; a relay that fails to start is dropped, so the next visit
                            // tries again.
                            server.Start(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
                        }
                        catch
                        {
                            server = null;
                        }
                    }
                    // Items without a direct link, or without a relay, get no Source.
                    if (server != null && StaticDB.editItem.fsItem.Owner.CanGetDirectLink)
                    {
                        // Awaited before Source is set, because setting Source makes the player
                        // start requesting from the relay, whose handler reads webLink.
                        webLink = await StaticDB.editItem.fsItem.Owner.GetDirectLink(StaticDB.editItem.fsItem);
                        // The relay's actual endpoint is used because Start was given port 0
                        // rather than a fixed port.
                        mediaElement1.Source = new Uri("http://" + server.LocalEndpoint);
                    }
                }
                
            
            // videopos holds seconds saved by OnNavigatedFrom; if the stored value is not a double
            // the cast throws, and no startup position is set.
            if (PhoneApplicationService.Current.State.ContainsKey("videopos"))
            {
                try
                {
                    double value =(double)PhoneApplicationService.Current.State["videopos"];
                    mediaElement1.StartupPosition = TimeSpan.FromSeconds(value);
                }
                catch { }
            }
            // Settings keep volume as a percentage: 75 becomes 0.75.
            mediaElement1.Volume = ((System.Windows.Application.Current as App).Settings.VideoVolumeLevel/100d);
        }

        async private void server_TextReceived(object sender, HttpDataReceivedEventArgs e)
        {
            // The relay that took the request answers it, even once the page has been left.
            var server = sender as HttpServer;
            // The work runs on a pool thread because it blocks for up to 20 seconds waiting for
            // the remote response.
            await Task.Run(() =>
                {
                   
                    try
                    {
                        // Only the headers listed below are copied from the player's request;
                        // Range in particular lets seeking fetch just the requested bytes of the
                        // remote file.
                        HttpWebRequest request = WebRequest.CreateHttp(webLink);
                        if (e.HttpRequest.Headers.ContainsKey("Accept-Encoding"))
                            request.Headers[HttpRequestHeader.AcceptEncoding] = e.HttpRequest.Headers["Accept-Encoding"];
                        if (e.HttpRequest.Headers.ContainsKey("GetContentFeatures.DLNA.ORG"))
                            request.Headers["GetContentFeatures.DLNA.ORG"] = e.HttpRequest.Headers["GetContentFeatures.DLNA.ORG"];

                        if (e.HttpRequest.Headers.ContainsKey("Pragma"))
                            request.Headers["Pragma"] = e.HttpRequest.Headers["Pragma"];
                        if (e.HttpRequest.Headers.ContainsKey("If-Match"))
                            request.Headers["If-Match"] = e.HttpRequest.Headers["If-Match"];

                        if (e.HttpRequest.Headers.ContainsKey("Range"))
                            request.Headers["Range"] = e.HttpRequest.Headers["Range"];
                        if (e.HttpRequest.Headers.ContainsKey("Accept"))
                            request.Accept = e.HttpRequest.Headers["Accept"];
                        if (e.HttpRequest.Headers.ContainsKey("If-Modified-Since"))
                            request.Headers[HttpRequestHeader.IfModifiedSince] = e.HttpRequest.Headers["If-Modified-Since"];
                        // The provider adds its own credentials to the outgoing request.
                        StaticDB.editItem.fsItem.Owner.SetAuthHeaders(request);
                        request.UserAgent = "Mozilla/5.0 (Windows NT 6.3; WOW64; rv:24.0) Gecko/20100101 Firefox/24.0";
                        // Buffering is off so the response body can be passed on as it arrives,
                        // not after the whole video has been read.
                        request.AllowReadStreamBuffering = false;
                        request.AllowAutoRedirect = true;
                        var task = Task<WebResponse>.Factory.FromAsync(request.BeginGetResponse, request.EndGetResponse, request);
                        // Limit of 20000 ms; on timeout the player gets a 404 with the body
                        // Timeout.
                        if (task.Wait(20000))
                        {
                            HttpWebResponse webResponse = task.Result as HttpWebResponse;
                            // The remote response is wrapped and sent back on the connection the
                            // request came in on, e.e.
                            HttpProxyResponse myResponse = new HttpProxyResponse(webResponse);
                            server.SendMessage(myResponse, e.e);
                        }
                        else
                        {
                            var errorResponse = new HttpTextResponse("404", "404");
                            errorResponse.Body = "Timeout";
                            server.SendMessage(errorResponse, e.e);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including a failed remote request, reaches the player as a
                        // 404 carrying the exception message.
                        var errorResponse = new HttpTextResponse("404", "404");
                        errorResponse.Body = ex.Message;
                        server.SendMessage(errorResponse, e.e);
                    }

                });

        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Marks in the application state that the page being left is the media player.
            PhoneApplicationService.Current.State["fromMedia"] = 1;
            // Saved in seconds, matching what OnNavigatedTo reads back into StartupPosition.
            PhoneApplicationService.Current.State["videopos"] = mediaElement1.Position.TotalSeconds;
            try
            {
                // Each cleanup step has its own catch, so a failure in one still lets the next run
                // and base.OnNavigatedFrom be reached.
                mediaElement1.Stop();
            }
            catch { }

            try
            {
                if (server != null)
                {
                    server.CloseServer();
                    // Cleared so the next visit starts a new relay.
                    server = null;
                }
            }
            catch { }

            base.OnNavigatedFrom(e);
        }

        private void mediaElement1_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {

        }

        /// <summary>
        /// The new volume is rounded to two places and saved as a percentage at once: 0.756 becomes
        /// 0.76, stored as 76.
        /// </summary>
        private void mediaElement1_VolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            (App.Current as App).Settings.VideoVolumeLevel = (int)(Math.Round(e.NewValue, 2) * 100);
            (App.Current as App).Settings.SaveSettings();
        }
    }
}
