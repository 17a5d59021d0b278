/*
 * Runs an FTP server on port 2121 from this page's app bar and shows a rolling log of server
 * events and the live connection count. Start builds the server from the app settings and a clone
 * of the shared multi-storage provider, then shows the address clients should use. Each server
 * event is turned into a localized message, logged and followed by a count refresh. addToLog and
 * UpdateTotal post their work to the UI thread with Dispatcher.BeginInvoke, so they can be called
 * from the background stop task. Stopping runs on that task and clears the server field, and
 * leaving the page stops the server too.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Threading;
using System.Net.NetworkInformation;
using System.Text;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using WPTcpConnections.Ftp;
using PocketFtpServer.Resources;
using WPTcpConnections;

namespace PocketFtpServer
{
    public partial class FtpServerPage : PhoneApplicationPage
    {
        /// <summary>
        /// Null until a server is started and again after StopServer has finished; UpdateTotal
        /// reads it once and skips the count when it is null.
        /// </summary>
        private WPTcpConnections.Ftp.FtpServer server;
        /// <summary>
        /// Bound to txtLog; addToLog keeps it to the newest 25 entries by removing from the front.
        /// </summary>
        private ObservableCollection<string> log = new ObservableCollection<string>();
        
        public FtpServerPage()
        {
            InitializeComponent();

            TranslateMenu();

            txtLog.ItemsSource = log;
        }
                
        /// <summary>
        /// Prefixes the time and appends to the log on the UI thread; for example "14:05:09 - "
        /// followed by the message text. A 26th entry pushes out the oldest one.
        /// </summary>
        private void addToLog(string s)
        {
            Dispatcher.BeginInvoke(() =>
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("HH:mm:ss - "));
                sb.Append(s);

                log.Add(sb.ToString());
                while (log.Count > 25) log.RemoveAt(0);
            });
        }


        

        /// <summary>
        /// Picks the localized format for the event kind; a kind not listed here leaves evmsg
        /// empty, so only the timestamp is logged. Every event also refreshes the connection count.
        /// </summary>
        private void server_OnServerEvent(object sender, FtpServerEventArgs e)
        {
        	string evmsg = "";
        	if (e.CurrentEvent == FtpServerEvents.fseClientConnected) {
        		evmsg = string.Format(AppResources.txt_ftp_ClientConnected, e.RemoteAddress);
        	}
        	if (e.CurrentEvent == FtpServerEvents.fseClientDisconnected) {
        		evmsg = string.Format(AppResources.txt_ftp_ClientDisconnected);
        	}
        	if (e.CurrentEvent == FtpServerEvents.fseUpload) {
        		evmsg = string.Format(AppResources.txt_ftp_FileUpload, e.ActionData, e.RemoteAddress);
        	}
        	if (e.CurrentEvent == FtpServerEvents.fseDownload) {
        		evmsg = string.Format(AppResources.txt_ftp_FileDownload, e.ActionData, e.RemoteAddress);
        	}
        	if (e.CurrentEvent == FtpServerEvents.fseDeleteFile) {
        		evmsg = string.Format(AppResources.txt_ftp_FileDelete, e.ActionData, e.RemoteAddress);
        	}
        	if (e.CurrentEvent == FtpServerEvents.fseDeleteFolder) {
        		evmsg = string.Format(AppResources.txt_ftp_FolderDelete, e.ActionData, e.RemoteAddress);
        	}
        	if (e.CurrentEvent == FtpServerEvents.fseMakeDir) {
        		evmsg = string.Format(AppResources.txt_ftp_FolderMake, e.ActionData, e.RemoteAddress);
        	}
        	if (e.CurrentEvent == FtpServerEvents.fseRename) {
        		evmsg = string.Format(AppResources.txt_ftp_Rename, e.ActionData, e.RemoteAddress);
        	}
            
            addToLog(evmsg);
            // Refreshing here keeps the count current as clients connect and disconnect.
            UpdateTotal();
        }
        
                
        /// <summary>
        /// Dispatcher.BeginInvoke runs later, so server is read when the action runs, not when
        /// UpdateTotal is called; if StopServer has cleared it by then, the count is left as it is.
        /// </summary>
        private void UpdateTotal()
        {
            Dispatcher.BeginInvoke(() =>
            {
                var current = server;
                if (current != null)
                    txtConnections.Text = current.ConnectionsCount.ToString();
            });
        }
        
        
        
        private void server_DataReceived(object sender, WPTcpConnections.Ftp.FtpDataReceivedEventArgs e)
        {
        }

        /// <summary>
        /// The port the server listens on, on every address of the phone.
        /// </summary>
        const int FtpPort = 2121;

        /// <summary>
        /// The app bar: start and stop the server.
        /// </summary>
        private void TranslateMenu()
        {
            // Replaces any existing bar; the constructor calls this once.
            ApplicationBar = new ApplicationBar();
            ApplicationBarIconButton start = new ApplicationBarIconButton(new Uri("/Assets/AppBar/play.png", UriKind.Relative)) { Text = AppResources.txt_start };
            start.Click += ApplicationBarIconButton_Click_1;
            ApplicationBar.Buttons.Add(start);
            ApplicationBarIconButton stop = new ApplicationBarIconButton(new Uri("/Assets/AppBar/stop.png", UriKind.Relative)) { Text = AppResources.txt_stop };
            stop.Click += ApplicationBarIconButton_Click_2;
            ApplicationBar.Buttons.Add(stop);
        }

        /// <summary>
        /// Start button: serves the app's storages with the FTP settings (user and password when
        /// authentication is on; the photos and the SD card only when the settings show them) and
        /// shows the address clients connect to. Does nothing while a server runs.
        /// </summary>
        private void ApplicationBarIconButton_Click_1(object sender, EventArgs e)
        {
            // Guards against a second server on the same port while one is running.
            if (server != null)
                return;
            PocketFtpServer.Classes.AppSettings settings = ((App)Application.Current).Settings;
            // The cast requires Clone to return a MultiStorageProvider; providers are then removed
            // from this clone only when the matching setting is off.
            var provider = (WPTcpConnections.FileSystemProviders.MultiStorage.MultiStorageProvider)PocketFtpServer.Classes.StaticDB.Provider.Clone();
            if (!settings.FTPVFPhoto)
                provider.RemoveProvider(WPTcpConnections.FileSystemProviders.Windows.WindowsProvider.StorageName);
            if (!settings.FTPSDCard)
                provider.RemoveProvider("SD Card");

            // The auth flag, user and password come straight from the settings, and every FTP
            // command is enabled.
            server = new WPTcpConnections.Ftp.FtpServer(10, settings.FTPUseAuth, settings.FTPUser, settings.FTPPass, FtpEnabledCommands.AllEnabled(), provider, FtpPort);
            server.OnServerEvent += server_OnServerEvent;
            server.DataReceived += server_DataReceived;
            server.Start();

            // Takes the first IPv4 unicast address of an interface that is up and not loopback.
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            txtUrl.Text = "ftp://" + (address ?? System.Net.IPAddress.Loopback) + ":" + FtpPort;
            UpdateTotal();
        }
        
        
        
        
        
        

        /// <summary>
        /// Logs the shutdown request at once, before the asynchronous stop completes.
        /// </summary>
        private void ApplicationBarIconButton_Click_2(object sender, EventArgs e)
        {
            addToLog(AppResources.txt_ftp_ShutdownInitiated);
            StopServer();
        }
        
                
        /// <summary>
        /// The null check, Stop, Dispose and clearing of the field all run on a background task.
        /// The "closed" message is logged only when a server existed.
        /// </summary>
        private void StopServer()
        {
            Task.Factory.StartNew(() => { 
                if (server != null) {
                    server.Stop();
                    server.Dispose();
                    server = null; 
                    addToLog(AppResources.txt_ftp_ServerClosed);
                    Dispatcher.BeginInvoke(() => { });
                }
            });
        }
        
        /// <summary>
        /// Runs on every navigation away from the page, including forward navigation, so the server
        /// does not outlive the page.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            StopServer();
        }




        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            RotateLogo.Begin();

            // Auto-start only on a fresh navigation, not on back navigation, and only when the
            // query string carries "voiceCommandName".
            if (e.NavigationMode == NavigationMode.New)
            {
                if (this.NavigationContext.QueryString.ContainsKey("voiceCommandName"))
                {
                    // Deferred so the start runs after OnNavigatedTo has returned; the handler
                    // ignores its null sender and args.
                    Dispatcher.BeginInvoke(() =>
                    {
                        ApplicationBarIconButton_Click_1(null, null);
                    });
                }
            }
        }


        private void PhoneApplicationPage_Loaded_1(object sender, RoutedEventArgs e)
        {
        }
    }
}
