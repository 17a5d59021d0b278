/*
 * Accepts FTP control connections on one port through the library's TcpListener and runs each
 * accepted socket as a ClientConnection session on its own task. Live sessions sit in a list
 * locked on itself, because the accept callback adds to it while session threads remove from it.
 * The server answers each session's login query from its own credentials and turns session
 * callbacks into OnServerEvent notifications. Start must run before LocalEndpoint is read or
 * connections are counted. Stop closes only the listener, and Dispose also disposes every session
 * still listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using WPTcpConnections.Client;
using WPTcpConnections.FileSystemProviders;
using WPTcpConnections.Listener;

namespace WPTcpConnections.Ftp
{
    public class FtpUserLogging : EventArgs
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool IsAuthenticated { get; set; }

        public FtpUserLogging(string username, string password)
        {
            this.Username = username;
            this.Password = password;
            this.IsAuthenticated = false;
        }
    }

    public class FtpDataReceivedEventArgs : EventArgs
    {
        public string Data { get; set; }

        public FtpDataReceivedEventArgs(string data)
        {
            this.Data = data;
        }
    }

    /// <summary>
    /// Per-server switches for the file operations a session may perform. Every flag starts false,
    /// so a plain new instance permits none of them; the same instance is handed to every session.
    /// </summary>
    public class FtpEnabledCommands
    {
        public bool fecUpload = false;
        public bool fecDownload = false;
        public bool fecMakefolder = false;
        public bool fecDeleteFile = false;
        public bool fecDeleteFolder = false;
        public bool fecRename = false;

        /// <summary>
        /// Message to show if one of the operations are not enabled
        /// </summary>
        public String NotEnabledMessage = "";

        /// <summary>
        /// Factory for a fully permissive set with an empty refusal message.
        /// </summary>
        public static FtpEnabledCommands AllEnabled()
        {
            return new FtpEnabledCommands()
            {
                fecDeleteFile = true,
                fecDeleteFolder = true,
                fecDownload = true,
                fecMakefolder = true,
                fecRename = true,
                fecUpload = true,
                NotEnabledMessage = ""
            };
        }

        /// <summary>
        /// Factory that refuses all six operations and stores the given text as the refusal
        /// message.
        /// </summary>
        public static FtpEnabledCommands AllDisabled(string message)
        {
            return new FtpEnabledCommands()
            {
                fecDeleteFile = false,
                fecDeleteFolder = false,
                fecDownload = false,
                fecMakefolder = false,
                fecRename = false,
                fecUpload = false,
                NotEnabledMessage = message
            };
        }
    }

    public class FtpServer : IDisposable
    {
        /// <summary>
        /// Created in Start and null before it, so reading LocalEndpoint earlier throws a
        /// NullReferenceException.
        /// </summary>
        TcpListener FTPCommandListener;
        bool _isActive = false;

        /// <summary>
        /// Passed to the listener as its connection limit; the constructor always overwrites this
        /// default.
        /// </summary>
        int _maxConnections = 10;

        bool _disposed = false;

        /// <summary>
        /// Null until Start; each Start replaces it with a new empty list.
        /// </summary>
        List<ClientConnection> _activeConnections;

        public event EventHandler<FtpDataReceivedEventArgs> DataReceived;
        public event EventHandler<FtpServerEventArgs> OnServerEvent;

        public int ConnectionsCount
        {
            get
            {
                // Before Start the list does not exist yet, so the count is 0.
                if (_activeConnections != null)
                    return _activeConnections.Count;
                return 0;
            }
        }

        private Boolean _useAuthenticate;
        private String _user;
        private String _pass;

        FtpEnabledCommands _ftpCommands;

        WPTcpConnections.FileSystemProviders.BaseFileSystemProvider _provider;
        int _port;

        public FtpServer(int maxConnections, Boolean useAuthenticate, String user, String pass, FtpEnabledCommands ftpCommands, WPTcpConnections.FileSystemProviders.BaseFileSystemProvider provider, int port)
        {
            _ftpCommands = ftpCommands;
            _maxConnections = maxConnections;
            _port = port;
            _useAuthenticate = useAuthenticate;
            _user = user;
            _pass = pass;
            _provider = provider;
        }

        public System.Net.EndPoint LocalEndpoint { get { return FTPCommandListener.LocalEndpoint; } }

        /// <summary>
        /// A second call while active does nothing. After a Stop, a new Start builds a fresh
        /// listener on the same port and a fresh, empty connection list.
        /// </summary>
        public void Start()
        {
            if (!_isActive)
            {
                _isActive = true;

                _activeConnections = new List<ClientConnection>();

                FTPCommandListener = new TcpListener(IPAddress.Any, _port, _maxConnections, 4096);
                FTPCommandListener.Start();
                FTPCommandListener.DataReceived += FTPCommandListener_DataReceived;
                FTPCommandListener.ClientConnected += FTPCommandListener_ClientConnected;
            }
        }

        void FTPCommandListener_ClientConnected(object sender, ClientConnectedArgs e)
        {
            // All three session callbacks are wired before the session task starts, so no login or
            // disconnect can happen unobserved.
            WPTcpConnections.Client.TcpClient newClient = new WPTcpConnections.Client.TcpClient(e.e.AcceptSocket);
            ClientConnection newConnection = new ClientConnection(newClient);
            newConnection.MainEvent = e.e;
            newConnection.MainListener = this.FTPCommandListener;
            newConnection.UserLogging += newConnection_UserLogging;
            newConnection.ClientDisconnected += newConnection_ClientDisconnected;
            newConnection.OnFtpAction += newConnection_OnFtpAction;
            lock (_activeConnections)
                _activeConnections.Add(newConnection);

            //prevent disposing of the e socket method, because we will handle the close of the socket in the own way
            ((AsyncUserToken)e.e.UserToken).WillHandleByClient = true; 

            // The session loop runs on a thread-pool task, so the accept callback returns at once.
            // Each session receives the result of _provider.Clone() rather than the shared
            // provider, together with the shared command switches.
            Task.Factory.StartNew(() => { newConnection.HandleClient(newClient, _ftpCommands, _provider.Clone()); });

            // Raised after the session task is queued, so handlers may run while the session is
            // already talking to the client.
            if (OnServerEvent != null)
            {
                FtpServerEventArgs arg = new FtpServerEventArgs(FtpServerEvents.fseClientConnected, newClient.Client.RemoteEndPoint.ToString());
                OnServerEvent(this, arg);
            }
        }

        /// <summary>
        /// Forwards a session action as OnServerEvent, keeping its action, data and remote address.
        /// </summary>
        void newConnection_OnFtpAction(object sender, FtpActionEventArgs e)
        {
            if (OnServerEvent != null)
            {
                FtpServerEventArgs arg = new FtpServerEventArgs(e);
                OnServerEvent(this, arg);
            }
        }

        /// <summary>
        /// Raised from the connection's own session, so it can run on a worker thread while other
        /// handlers touch the same list (hence the lock).
        /// </summary>
        void newConnection_ClientDisconnected(object sender, EventArgs e)
        {
            lock (_activeConnections)
                _activeConnections.Remove((sender as ClientConnection));

            if (OnServerEvent != null)
            {
                // The disconnect notice carries an empty remote address.
                FtpServerEventArgs arg = new FtpServerEventArgs(FtpServerEvents.fseClientDisconnected, "");
                OnServerEvent(this, arg);
            }
        }

        /// <summary>
        /// Answers a session's login query by setting IsAuthenticated. With authentication off, any
        /// username and password are accepted. Otherwise both must equal the configured values
        /// exactly, using ordinal, case-sensitive string equality, and the non-short-circuit &amp;
        /// evaluates both comparisons.
        /// </summary>
        void newConnection_UserLogging(object sender, FtpUserLogging e)
        {
            if (_useAuthenticate)
                e.IsAuthenticated = e.Username == _user & e.Password == _pass;
            else
                e.IsAuthenticated = true;
        }

        /// <summary>
        /// Clears _isActive before closing, so the server counts as stopped even if CloseServer
        /// throws; such an exception is swallowed. Running sessions are not touched and stay in the
        /// list until they disconnect or Dispose runs.
        /// </summary>
        public void Stop()
        {
            if (_isActive)
            {
                try
                {
                    _isActive = false;
                    FTPCommandListener.CloseServer();
                }
                catch
                {

                }
                
            }
        }

        /// <summary>
        /// Relays data seen by the listener to DataReceived as a string, and only when someone has
        /// subscribed.
        /// </summary>
        void FTPCommandListener_DataReceived(object sender, Listener.DataReceivedEventArgs e)
        {
            if (DataReceived != null)
            {
                FtpDataReceivedEventArgs arg = new FtpDataReceivedEventArgs(e.GetAsString());
                DataReceived(this, arg);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Stops the listener, then disposes each client of a copy of the list: a client that
        /// disconnects meanwhile removes itself from the list on its own thread.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Stop();

                    if (_activeConnections != null)
                    {
                        ClientConnection[] connections;
                        lock (_activeConnections)
                            connections = _activeConnections.ToArray();
                        foreach (ClientConnection conn in connections)
                        {
                            conn.ClientDisconnected -= newConnection_ClientDisconnected;//because it is already disposed
                            conn.Dispose();
                        }
                    }
                }
            }

            // Set even when disposing is false, so any later call does nothing.
            _disposed = true;
        }


    }

    /// <summary>
    /// Common shape for every server notification. Connect and disconnect come through the first
    /// constructor, which leaves ActionData null; session actions come through the second, which
    /// copies all three fields.
    /// </summary>
    public class FtpServerEventArgs : EventArgs
    {
        public FtpServerEvents CurrentEvent
        {
            get;
            set;
        }
        public String RemoteAddress { get; set; }
        public String ActionData { get; set; }
        

        public FtpServerEventArgs(FtpServerEvents currentEvent, String remAddr)
        {
            CurrentEvent = currentEvent;
            RemoteAddress = remAddr;
        }

        public FtpServerEventArgs(FtpActionEventArgs arg)
        {
            this.RemoteAddress = arg.RemoteAddress;
            this.ActionData = arg.ActionData;
            this.CurrentEvent = arg.Action;
        }
    }
}
