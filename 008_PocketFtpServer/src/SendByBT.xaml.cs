/*
 * Sends one local file to a paired Bluetooth device with OBEX Object Push. On navigation the page
 * reads the file path and name from application state and fills a bound list with the paired peers
 * it finds. The send button opens the file and calls Share, which connects a stream socket, sends
 * an OBEX Connect, then a series of PUT packets, then a Disconnect. These steps share the socket,
 * reader and writer fields, the peer's maximum packet length and the connection id, so ObexConnect
 * must run before SendStream and ObexDisconnect. Updates from the background task reach the UI
 * through the Dispatcher.
 */
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System;
using System.Windows;
using Windows.Networking.Proximity;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using System.Threading.Tasks;
using PocketFtpServer.Classes;
using System.Collections.ObjectModel;
using Windows.Networking;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls.Primitives;
using System.IO;
using System.Windows.Controls;
using PocketFtpServer.Resources;
using Microsoft.Phone.Shell;
using TcpConnections;
using System.Text;
using Buffer = System.Buffer;
using UnicodeEncoding = System.Text.UnicodeEncoding;

namespace PocketFtpServer
{
    public partial class SendByBT : PhoneApplicationPage
    {
        #region Fields

        /// <summary>
        /// True from the send click until Share finishes; while it is set, leaving the page sends
        /// an OBEX Disconnect.
        /// </summary>
        private bool IsLoading;

        /// <summary>
        /// Created anew by each Share call; ObexConnect, SendStream and ObexDisconnect all read and
        /// write through the writer and reader built on it.
        /// </summary>
        private StreamSocket _socket;
        private DataWriter _dataWriter;
        private DataReader _dataReader;
        /// <summary>
        /// Holds the 4-byte Connection Id value that ObexConnect copies from the connect response;
        /// it is only valid when hasConnectionId is true.
        /// </summary>
        private byte[] connectionId = new byte[4];
        /// <summary>
        /// Reset on each successful connect; when set, SendStream puts a 5-byte Connection Id
        /// header first in the first PUT packet.
        /// </summary>
        private bool hasConnectionId = false;


        /// <summary>
        /// Bound to lbDevices in OnNavigatedTo, so each peer Search adds shows up in the list.
        /// </summary>
        private ObservableCollection<PairedDeviceInfo> peers = new ObservableCollection<PairedDeviceInfo>();
        
        private bool _isLoaded;
        /// <summary>
        /// The largest body chunk sent per PUT packet; ObexConnect advertises twice this value
        /// (32768) as this side's maximum packet length.
        /// </summary>
        private int packetSize = 16384;
        /// <summary>
        /// The maximum OBEX packet length the peer answered the connect with; no packet sent may be
        /// longer.
        /// </summary>
        private int peerMaxPacketLength;
        /// <summary>
        /// Local path passed to StorageHelper when the file is opened; fileName is the name sent to
        /// the peer in the OBEX Name header.
        /// </summary>
        private string fileToSend;
        private string fileName;
        #endregion
        
        public SendByBT()
        {
            InitializeComponent();

            TranslateMenu();
        }

        /// <summary>
        /// Async void: the page does not wait for the search, and the list fills as results arrive.
        /// </summary>
        private async void Search()
        {
            // Setting this identity makes FindAllPeersAsync list the phone's paired Bluetooth
            // devices instead of peers running this app.
            PeerFinder.AlternateIdentities["Bluetooth:Paired"] = "";
            System.Collections.Generic.IReadOnlyList<PeerInformation> allPeers;
            try
            {
                allPeers = await PeerFinder.FindAllPeersAsync();
            }
            catch (Exception ex)
            {
                // Bluetooth switched off: the search fails; refresh searches again.
                ShowMessage(ex.Message, AppResources.txt_error);
                return;
            }

            foreach (var peer in allPeers)
            {
                // Share connects with peer.HostName, so a peer without a host name cannot be used
                // and is left out.
                if (peer.HostName == null)
                {

                    continue;
                }
                
                peers.Add(new PairedDeviceInfo(peer.HostName.DisplayName.ToString(),
                                                  peer.ServiceName.ToString(),
                                                  peer.HostName.RawName.ToString(),
                                                  peer));
            }
        }



        /// <summary>
        /// Idle detection stays disabled only when the FTPRunUnderLock setting is on, so the send
        /// can go on while the screen is locked.
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            if ((Application.Current as App).Settings.FTPRunUnderLock)
            {
                PhoneApplicationService.Current.ApplicationIdleDetectionMode = IdleDetectionMode.Disabled;
            }
            
            // The first visit loads the file and starts the search; coming back to the page later
            // repeats neither.
            if (!_isLoaded)
            {
                _isLoaded = true;

                // With no file to send, the page shows an error and navigates back once the box is
                // dismissed.
                if (!PhoneApplicationService.Current.State.ContainsKey("fileToSend"))
                {
                    NoFileProvided(); 
                }
                else
                {
                    fileToSend = (string) PhoneApplicationService.Current.State["fileToSend"];
                    fileName = (string)PhoneApplicationService.Current.State["fileName"];
                    txtFileName.Text = fileName;
                

                    Search(); 
                }
            }
            
            base.OnNavigatedTo(e);
            
            lbDevices.ItemsSource = peers;

            RotateLogo.Begin();
        }

        /// <summary>
        /// Safe to call from the background send task, because the box is built and shown on the UI
        /// thread.
        /// </summary>
        private void ShowMessage(string s, string title)
        {
            Dispatcher.BeginInvoke(() =>
            {
                MyCustomMessageBox messageBox = new MyCustomMessageBox
                {
                    LeftButtonContent = "Ok",
                    IsFullScreen = false,
                    Title = title,
                    Message =s
                };

                messageBox.Show();
                
            });
            
        }

        private void NoFileProvided()
        {
            Dispatcher.BeginInvoke(() =>
            {
                MyCustomMessageBox messageBox = new MyCustomMessageBox
                {
                    LeftButtonContent = "Ok",
                    IsFullScreen = false,
                    Title = AppResources.txt_error,
                    Message = AppResources.txt_NoFileSelected
                };

                // Returns to the previous page only after the user closes the box.
                messageBox.Dismissed += (s1, e1) =>
                {
                    NavigationService.GoBack();
                };
                messageBox.Show();

            });

        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Ends the OBEX session if the user leaves while a send is in progress.
            if (IsLoading)
            {
                ObexDisconnect();
            }

            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Returns at once: the work runs in a started Task whose async body finishes without that
        /// Task waiting for it. The caller waits on the TaskCompletionSource instead, which becomes
        /// true only when SendStream reports success. Every other path, including a refused connect
        /// or any exception, yields false.
        /// </summary>
        Task<bool> Share(Stream file, string file_name, PeerInformation peer, long length)
        {
            var _taskCompl = new TaskCompletionSource<bool>();

            var result = new Task(async () =>
            {
                _socket = new StreamSocket();

                try
                {
                    // The Bluetooth OBEX Object Push service UUID (0x1105 on the Bluetooth base
                    // UUID).
                    var serviceName = "{00001105-0000-1000-8000-00805f9b34fb}";
                    await _socket.ConnectAsync(peer.HostName, serviceName);
                    _dataWriter = new DataWriter(_socket.OutputStream);
                    _dataReader = new DataReader(_socket.InputStream);

                    //Connect 
                    int res = await ObexConnect(length);

                    // ObexConnect returns the peer's maximum packet length on success and -1 when
                    // the response is not 0xA0.
                    if (res > 0)
                    {
                        bool ret;
                        try
                        {
                      
                            setStatus(AppResources.txt_SendingFile);
                            ret = await SendStream(file, file_name, length);
                         
                            setStatus(ret ? AppResources.txt_ok : AppResources.txt_Failed);
                            _taskCompl.SetResult(ret);
                        }
                        catch(Exception ex)
                        {
                            setStatus(ex.Message);
                            _taskCompl.SetResult(false);
                        }
                     }
                    else
                    {
                        setStatus(AppResources.txt_bt_maxpacketsize);
                        _taskCompl.SetResult(false);
                    }

                    // The session is closed whether the PUT succeeded or not, but only when
                    // connect and send threw nothing.
                    ObexDisconnect();
                }
                catch (Exception ex)
                {
                    ShowMessage(ex.Message, AppResources.txt_error);
                    // TrySetResult, because the result may already have been set before
                    // ObexDisconnect or a later step threw.
                    _taskCompl.TrySetResult(false);
                }
                finally
                {
                    // The stream is closed on every path, and a failure while closing is ignored
                    // so the buttons still get re-enabled.
                    try
                    {
                        file.Close();
                    }
                    catch
                    {

                    }
                   

                    enableButtons();
                    IsLoading = false;
                }

            });

            result.Start();

            return _taskCompl.Task;

        }

        /// <summary>
        /// Marshals to the UI thread because Share calls it from its background task.
        /// </summary>
        private void enableButtons()
        {
            Dispatcher.BeginInvoke(enableMenuButtons);
        }
    
        void setStatus(string p)
        {
            Dispatcher.BeginInvoke(() =>
            {
                txtStatus.Text = p;
            });
        }
        

        // Sends an OBEX connect request.
        private async Task<int> ObexConnect(long maxSize)
        {
            // 17 bytes: opcode and length (3), version, flags and max packet length (4), Count
            // header (5), Length header (5), matching the 0x11 length at bytes 1-2.
            byte[] connPacket = new byte[17];

            connPacket[0] = 0x80; // Put final bit, meaning that this is the request
            connPacket[1] = 0x00; // Length of packet
            connPacket[2] = 0x11; // Length of packet
            connPacket[3] = 0x10; // OBEX Version Number: 1.0
            connPacket[4] = 0x00; // Flags : Not used in OBEX/1.0
            // 16384*2 = 32768 = 0x8000 gives bytes 0x80 and 0x00.
            connPacket[5] = (byte)((packetSize*2 & 0xFF00) >> 8); // Maximum OBEX packet length
            connPacket[6] = (byte)(packetSize*2 & 0x00FF);

            // Count header: 0xC0 followed by a 4-byte big-endian count of 1 object.
            connPacket[7] = 0xC0; // Count header
            connPacket[8] = 0x00;
            connPacket[9] = 0x00;
            connPacket[10] = 0x00;
            connPacket[11] = 0x01;

            // 0xC3 is the Length header: maxSize as 4 big-endian bytes.
            connPacket[12] = 0xC3; // Length header 
            // Only the low 32 bits of maxSize fit; for example, 40000 bytes encode as 00 00 9C 40.
            connPacket[13] = (byte)((maxSize & 0xFF000000) >> 24);
            connPacket[14] = (byte)((maxSize & 0x00FF0000) >> 16);
            connPacket[15] = (byte)((maxSize & 0xFF00) >> 8);
            connPacket[16] = (byte)(maxSize & 0x00FF);

            _dataWriter.WriteBytes(connPacket);
            await _dataWriter.StoreAsync();

            await _dataReader.LoadAsync(1);
            byte[] msg = new byte[1];
            _dataReader.ReadBytes(msg);

            // Only 0xA0 (Success) is accepted, and any other first byte returns -1 without reading
            // the rest of the response.
            if (msg[0] == (byte)0xA0) //Success !
            {
                await _dataReader.LoadAsync(2);
                msg = new byte[2];
                _dataReader.ReadBytes(msg);

                // The response length is big-endian and counts the 3 bytes already read, so only
                // length minus 3 more bytes are loaded.
                int respPacketLength = msg[0] << 8;
                respPacketLength += msg[1];

                await _dataReader.LoadAsync((uint)(respPacketLength - 3));
                msg = new byte[respPacketLength - 3];
                _dataReader.ReadBytes(msg);

                // msg holds version, flags and the 2-byte max packet length in bytes 0-3; anything
                // after that is headers.
                byte OBEXrespVer = msg[0];
                byte OBEXflags = msg[1];
                var respMaxPacketLength = (msg[2] << 8) + msg[3];
                peerMaxPacketLength = respMaxPacketLength;
                hasConnectionId = false;
                
                // A response longer than the 7-byte fixed part is taken to carry a Connection Id:
                // byte 4 is its header id and bytes 5-8 its value.
                if (respPacketLength > 7)
                {
                    hasConnectionId = true;
                    Buffer.BlockCopy(msg, 5, connectionId, 0, 4);

                }
                setStatus(AppResources.txt_Connected);

                // The peer's maximum packet length sizes the PUT packets (SendStream). Any positive
                // value counts as success.
                return respMaxPacketLength;
            }
            else
            {
                //Obex authentification is not supported yet.
                return -1;
            }
        }


        // Sends a stream via Obex.

        private async Task<bool> SendStream(Stream file, string file_name, long length)
        {
            
            
            // No packet may exceed the peer's maximum: the body leaves room for the first packet's
            // headers, 19 bytes with the Connection Id and the name (2 bytes a character, and its null).
            int packetSize = Math.Min(this.packetSize, peerMaxPacketLength - 19 - (file_name.Length + 1) * 2);
            // For example, with a peer maximum of 8192 and the name "a.txt" (12 bytes with its
            // null), packetSize = 8192-19-12 = 8161, so a 40000-byte file needs 5 blocks.
            int blocks = (int) Math.Ceiling((decimal) length/(decimal) packetSize);
           
            // Big-endian UTF-16 without a byte order mark, with a trailing null, as the OBEX Name
            // header expects.
            UnicodeEncoding UTF16 = new UnicodeEncoding(true, false);
            byte[] fileName = UTF16.GetBytes(file_name + '\0');

            Action minaction = null;

            for (int i = 0; i < blocks; i++)
            {
                

                
                // The lambda is built once; because it captures the loop variable, each
                // BeginInvoke shows the value of i when it runs, as a percentage of blocks.
                if (minaction == null)
                    minaction = () =>
                                    {
                                        prgBar.Value = (i/(double) blocks)*100;
                                    };


                
            
            

                Dispatcher.BeginInvoke(minaction);

                // The first packet has opcode and length (3), the Name header (3 plus the name
                // bytes), the Length header (5) and the Body header (3), so 14 plus the name;
                // later packets carry only opcode, length and Body header (6).
                int pckHeaderLength = i == 0 ? 14 + fileName.Length : 6;
                byte[] pck;

                byte[] bytesRead;
                if (i < blocks-1)
                {
                     bytesRead = new byte[packetSize];
                }
                else
                {
                     // The last block takes whatever is left: a 40000-byte file in 16384-byte
                     // blocks ends with 40000-2*16384 = 7232 bytes.
                     bytesRead = new byte[length-i*packetSize];
                }

                // A read may return fewer bytes than asked, so the block is read until full.
                int got = 0, n;
                while (got < bytesRead.Length && (n = file.Read(bytesRead, got, bytesRead.Length - got)) > 0)
                    got += n;

                // The extra 5 bytes hold the Connection Id header, which only the first packet
                // carries.
                pck = new byte[pckHeaderLength + bytesRead.Length + ((i == 0 && hasConnectionId) ? 5 : 0)];
                
                int offset = 0;
                    // 0x02 is PUT; 0x82 sets the final bit on the last packet.
                    pck[offset++] = (byte) ((i != blocks - 1) ? 0x02 : 0x82);
                    pck[offset++] = (byte) ((pck.Length & 0xff00) >> 8);
                    pck[offset++] = (byte) (pck.Length & 0x00ff);

                    if (i == 0)
                    {
                        // Some devices need the connectionID sent first, even if Name or 
                        // Description headers were provided. All the other headers go next as prescribed by the BT OBEX spec

                        if (hasConnectionId)
                        {
                            pck[offset++] = 0xCB;
                            Buffer.BlockCopy(connectionId, 0, pck, offset, 4);
                            offset += 4;
                        }

                        pck[offset++] = 0x01;
                        // Header length covers the id byte, the 2 length bytes and the name, so
                        // fileName.Length plus 3.
                        pck[offset++] = (byte) ((fileName.Length + 3 & 0xff00) >> 8);
                        pck[offset++] = (byte) ((fileName.Length + 3) & 0x00ff);
                        Buffer.BlockCopy(fileName, 0, pck, offset, fileName.Length);
                        offset += fileName.Length;

                        pck[offset++] = 0xC3;
                        pck[offset++] = (byte) ((length & 0xff000000) >> 24);
                        pck[offset++] = (byte) ((length & 0x00ff0000) >> 16);
                        pck[offset++] = (byte) ((length & 0x0000ff00) >> 8);
                        pck[offset++] = (byte) (length & 0x000000ff);
                    }

                    

                    // 0x48 is Body and 0x49 is End of Body, which goes in the final packet.
                    pck[offset++] = (i != blocks - 1) ? (byte) 0x48 : (byte) 0x49;
                    pck[offset++] = (byte) ((bytesRead.Length + 3 & 0xff00) >> 8);
                    pck[offset++] = (byte) ((bytesRead.Length + 3 & 0x00ff));
                    Buffer.BlockCopy(bytesRead, 0, pck, offset, bytesRead.Length);
                    byte[] options = new byte[3];
                    uint ExpectedBytesToRead = 0;

                    try
                    {
                        _dataWriter.WriteBytes(pck);
                        await _dataWriter.StoreAsync();
                        await _dataReader.LoadAsync(3);
                        _dataReader.ReadBytes(options);
                        // Only the low byte of the response length is used; the 3 bytes already
                        // read are subtracted and the rest of the response is drained so the next
                        // response starts aligned.
                        ExpectedBytesToRead = options[2];
                        if (ExpectedBytesToRead > 3)
                        {
                            var restData = new byte[ExpectedBytesToRead - 3];
                            await _dataReader.LoadAsync(ExpectedBytesToRead-3);
                            _dataReader.ReadBytes(restData);
                        }
                    }
                    catch (Exception ex)
                    {
                        setStatus(AppResources.txt_error + " : " + ex.Message);
                        
                        return false;
                    }

                    // 0x90 (Continue) moves to the next block, 0xA0 (Success) ends the send early
                    // with true, and any other code ends it with false.
                    if (options[0] != (byte) 0xA0 && options[0] != (byte) 0x90)
                    {
                        return false;
                    }
                    else if (options[0] == (byte) 0xA0)
                    {
                        return true;
                    }
                }

            // Reached when every block got Continue, and also when the file is empty, because then
            // no packet is sent.
            return true;
        }

        // Disconnect an Obex connection.

        private async void ObexDisconnect()
        {
            // Any failure while sending the disconnect, reading the reply or disposing is ignored,
            // so Share and OnNavigatedFrom carry on.
            try
            {
                byte[] options = new byte[3];
                // 0x81 is the final Disconnect opcode, and the packet is only its 3-byte header.
                options[0] = 0x81;
                options[1] = 0x00;
                options[2] = 0x03;


                _dataWriter.WriteBytes(options);
                await _dataWriter.StoreAsync();

                await _dataReader.LoadAsync(3);
                options = new byte[3];
                _dataReader.ReadBytes(options);
                // The reply is read and then discarded; the socket and the reader and writer on it
                // are freed after that.
                _socket.Dispose();
                _socket = null;
                _dataReader.Dispose();
                _dataWriter.Dispose();
            }
            catch
            {
            }
        }

        #region Menu

        private ApplicationBarIconButton sendFileMenu;
        private ApplicationBarIconButton btSettingsMenu;

        /// <summary>
        /// The app bar: send to the selected device, search again, the phone's Bluetooth settings.
        /// </summary>
        private void TranslateMenu()
        {
            ApplicationBar = new ApplicationBar();
            sendFileMenu = new ApplicationBarIconButton(new Uri("/Assets/AppBar/play.png", UriKind.Relative)) { Text = AppResources.txt_send };
            sendFileMenu.Click += sendFileMenuClick;
            ApplicationBar.Buttons.Add(sendFileMenu);
            ApplicationBarIconButton refresh = new ApplicationBarIconButton(new Uri("/Assets/AppBar/add.png", UriKind.Relative)) { Text = AppResources.txt_refresh };
            refresh.Click += refreshDevicesMenuClick;
            ApplicationBar.Buttons.Add(refresh);
            btSettingsMenu = new ApplicationBarIconButton(new Uri("/Assets/AppBar/save.png", UriKind.Relative)) { Text = AppResources.txt_settings };
            btSettingsMenu.Click += btSettingsMenuClick;
            ApplicationBar.Buttons.Add(btSettingsMenu);
        }
        
        /// <summary>
        /// Async void event handler: every exception is caught here and shown as the status text.
        /// </summary>
        private async void sendFileMenuClick(object sender, EventArgs e)
        {
            try
            {
                // With no device selected the cast yields null, and reading Name throws into the
                // catch below before any buttons are disabled.
                PairedDeviceInfo pairedDeviceInfo = (PairedDeviceInfo)lbDevices.SelectedItem;
                txtDevName.Text = pairedDeviceInfo.Name;

                txtCurrent.Text = "";

                disableButtons();
                IsLoading = true;
                PeerInformation device = pairedDeviceInfo.Peers;
                // The stream's Length gives both the OBEX Length header and the block count in
                // SendStream.
                Stream stream = await StorageHelper.GetLocalFileStream(fileToSend, true);
                bool ret = await Share(stream, fileName, device, stream.Length);

            }
            catch (Exception ex)
            {


                setProgressAndStatus(string.Empty, ex.Message);

            }
            finally
            {

                // Runs again after Share's own finally; both only re-enable buttons and clear
                // IsLoading.
                enableButtons();
                IsLoading = false;
            }

        }

        /// <summary>
        /// Called through the Dispatcher, so the buttons change on the UI thread.
        /// </summary>
        void enableMenuButtons()
        {
           btSettingsMenu.IsEnabled = true;
            sendFileMenu.IsEnabled = true;
        }

        private void disableButtons()
        {
            Dispatcher.BeginInvoke(disableMenuButtons);
        }
        void disableMenuButtons()
        {
            btSettingsMenu.IsEnabled = false;
            sendFileMenu.IsEnabled = false;

        }

        /// <summary>
        /// Sets both text fields together on the UI thread; the click handler uses it to clear the
        /// progress text and show an error.
        /// </summary>
        void setProgressAndStatus(string perc, string status)
        {
            Dispatcher.BeginInvoke(() =>
            {
                txtCurrent.Text = perc;
                txtStatus.Text = status;

            });
        }









        /// <summary>
        /// Runs a new search and adds what it finds to the existing peers list, without clearing
        /// the list first.
        /// </summary>
        private void refreshDevicesMenuClick(object sender, EventArgs e)
        {
            Search();
        }

        /// <summary>
        /// Opens the phone's Bluetooth settings so the user can turn Bluetooth on or pair a device,
        /// then search again.
        /// </summary>
        private void btSettingsMenuClick(object sender, EventArgs e)
        {
            Microsoft.Phone.Tasks.ConnectionSettingsTask connectionSettingsTask = new Microsoft.Phone.Tasks.ConnectionSettingsTask();
            connectionSettingsTask.ConnectionSettingsType = Microsoft.Phone.Tasks.ConnectionSettingsType.Bluetooth;
            connectionSettingsTask.Show();
        }

        #endregion



        private void PhoneApplicationPage_Loaded_1(object sender, RoutedEventArgs e)
        {
        }
        
    }
}
