/*
 * Runs an FTP control session over one accepted TCP connection. HandleClient reads command lines,
 * splits each into an upper-cased verb and the rest as argument, and writes back the reply that
 * Execute builds. Execute keeps per-session state: the pending user name, the logged-in flag, a
 * pending rename source, and either a passive listener or an active endpoint. The data commands
 * consume that last piece of state through Transfer. PASV or PORT must come before each LIST,
 * NLST, RETR or STOR, because every prepared data connection serves one transfer and is then
 * dropped. Dispose acts once, whichever path ends the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using WPTcpConnections.FileSystemProviders;

namespace WPTcpConnections.Ftp
{
    /// <summary>
    /// One client's session on its command connection: the greeting, the login checked through
    /// UserLogging, then the commands, each done through the session's provider (paths handed on with
    /// '\'), refused with NotEnabledMessage when FtpEnabledCommands disables it, and reported through
    /// OnFtpAction with the client's address. Replies end in CRLF. Dispose closes the connection, gives
    /// its place back to MainListener and raises ClientDisconnected.
    /// </summary>
    internal class ClientConnection : IDisposable
    {
        /// <summary>
        /// Dispose hands MainEvent back to MainListener only when both have been set.
        /// </summary>
        public SocketAsyncEventArgs MainEvent { get; set; }
        public WPTcpConnections.Listener.TcpListener MainListener { get; set; }

        /// <summary>
        /// Raised on PASS with the name from the last USER; the reply depends only on
        /// IsAuthenticated after the handlers have run.
        /// </summary>
        public event EventHandler<FtpUserLogging> UserLogging;
        /// <summary>
        /// Raised last in Dispose, and at most once.
        /// </summary>
        public event EventHandler ClientDisconnected;
        public event EventHandler<FtpActionEventArgs> OnFtpAction;

        WPTcpConnections.Client.TcpClient _client;
        WPTcpConnections.Client.NetworkStream _stream;
        FtpEnabledCommands _commands;
        BaseFileSystemProvider _provider;
        string _remoteAddress;
        string _user;
        /// <summary>
        /// Cleared by every USER and set only from PASS; while false, every verb outside the
        /// pre-login set is answered 530.
        /// </summary>
        bool _loggedIn;
        /// <summary>
        /// The raw argument of an accepted RNFR, still with '/', consumed and cleared by the next
        /// RNTO.
        /// </summary>
        string _renameFrom;
        /// <summary>
        /// At most one of _passive and _active is set: PASV clears _active, PORT closes the
        /// listener, and Transfer clears both after any attempt.
        /// </summary>
        System.Net.Sockets.TcpListener _passive;
        IPEndPoint _active;
        /// <summary>
        /// 0 until the first Dispose; swapped to 1 atomically, so a second call from any thread
        /// returns at once.
        /// </summary>
        int _disposed;

        /// <summary>
        /// The peer address is read once here, so every OnFtpAction report carries it even after
        /// the socket closes.
        /// </summary>
        public ClientConnection(WPTcpConnections.Client.TcpClient client)
        {
            _client = client;
            _remoteAddress = client.Client.RemoteEndPoint.ToString();
        }

        /// <summary>
        /// Runs the session until the client quits or the connection closes.
        /// </summary>
        public void HandleClient(WPTcpConnections.Client.TcpClient client, FtpEnabledCommands commands, BaseFileSystemProvider provider)
        {
            // The client passed here replaces the one from the constructor; the provider does
            // every path operation and keeps the session's current folder.
            _client = client;
            _commands = commands;
            _provider = provider;
            try
            {
                _stream = client.GetStream();
                // UTF-8 without a byte-order mark; ReadLine ends a line at CRLF or a bare LF, so
                // the verb never carries the line ending.
                var reader = new StreamReader(_stream, new UTF8Encoding(false));
                Reply("220 PocketFtpServer ready");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Only the first space splits: "stor my file.txt" gives cmd "STOR" and arg "my
                    // file.txt", while "PWD" with no space gives an empty arg.
                    int space = line.IndexOf(' ');
                    string cmd = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
                    string arg = space < 0 ? "" : line.Substring(space + 1);
                    // QUIT is handled in the loop rather than in Execute so the loop can stop
                    // right after the goodbye.
                    if (cmd == "QUIT")
                    {
                        Reply("221 Goodbye");
                        break;
                    }
                    Reply(Execute(cmd, arg));
                }
            }
            catch
            {
            }
            // Reached on QUIT, at the end of the stream, or after any read or write exception, so
            // the connection is torn down on every path.
            Dispose();
        }

        void Reply(string text)
        {
            // CRLF is appended to every reply; multi-line replies such as FEAT carry their inner
            // CRLFs in the text itself.
            var bytes = Encoding.UTF8.GetBytes(text + "\r\n");
            _stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Returns the whole reply for one command. The first switch answers what is allowed before
        /// login, and everything else needs _loggedIn. Exceptions become 550 replies, and verbs no
        /// case handles fall through to 502.
        /// </summary>
        string Execute(string cmd, string arg)
        {
            switch (cmd)
            {
                case "USER":
                    // A new USER always drops an earlier login, so PASS must follow again.
                    _user = arg;
                    _loggedIn = false;
                    return "331 Password required for " + arg;
                case "PASS":
                    // If PASS arrives before any USER, _user is null and is passed on as it is.
                    var login = new FtpUserLogging(_user, arg);
                    if (UserLogging != null)
                        UserLogging(this, login);
                    _loggedIn = login.IsAuthenticated;
                    return _loggedIn ? "230 Logged in" : "530 Login incorrect";
                case "SYST":
                    return "215 UNIX Type: L8";
                case "FEAT":
                    return "211-Features:\r\n SIZE\r\n UTF8\r\n211 End";
                case "OPTS":
                case "NOOP":
                    return "200 OK";
            }
            if (!_loggedIn)
                return "530 Please login with USER and PASS";

            // Provider paths use '\', so "/a/b" becomes "\a\b".
            string path = arg.Replace('/', '\\');
            try
            {
                switch (cmd)
                {
                    case "PWD":
                        // The client sees '/' and one leading slash: a current folder "a\b" is
                        // reported as "/a/b", and null or "" as "/".
                        return "257 \"/" + (_provider.CurrentFolder ?? "").Replace('\\', '/').Trim('/') + "\" is the current directory";
                    case "CWD":
                    case "CDUP":
                        // CDUP is handled as a change to "..".
                        return _provider.ChangeFolder(cmd == "CDUP" ? ".." : path) ? "250 Directory changed" : "550 No such directory";
                    case "TYPE":
                        return "200 Type set to " + arg;
                    case "PASV":
                        ClosePassive();
                        _active = null;
                        // The data listener binds to the address the client reached on this
                        // socket; port 0 lets the system choose the port.
                        var address = ((IPEndPoint)_client.Client.LocalEndPoint).Address;
                        _passive = new System.Net.Sockets.TcpListener(address, 0);
                        _passive.Start();
                        int port = ((IPEndPoint)_passive.LocalEndpoint).Port;
                        // The port goes out as two bytes, and the address's dots become commas.
                        // Port 50021 is 195*256+101, so the reply ends ",195,101)".
                        return "227 Entering Passive Mode (" + address.ToString().Replace('.', ',') + "," + (port >> 8) + "," + (port & 255) + ")";
                    case "PORT":
                        ClosePassive();
                        var n = arg.Split(',');
                        _active = new IPEndPoint(IPAddress.Parse(string.Join(".", n, 0, 4)), int.Parse(n[4]) * 256 + int.Parse(n[5]));
                        return "200 PORT command successful";
                    case "LIST":
                    case "NLST":
                        // Leading option words are dropped: "-la docs" becomes "docs", and a lone
                        // "-la" becomes empty, which lists the current folder.
                        while (path.StartsWith("-"))
                            path = path.IndexOf(' ') < 0 ? "" : path.Substring(path.IndexOf(' ') + 1);
                        // Blocks on the provider task; a failure surfaces wrapped, and the catch
                        // below reports the inner message.
                        var items = _provider.GetItems(path == "" ? null : path, true).Result
                            .Select(i => new FtpFileItem() { Name = i.Name, CreateDate = i.CreateTime, Length = i.FileSize, IsFolder = i.Type == FileSystemItemType.fsiFolder });
                        var listing = new StringBuilder();
                        foreach (var item in items)
                            listing.Append((cmd == "NLST" ? item.Name : ListLine(item)) + "\r\n");
                        // The listing is built before the data connection opens, so a provider
                        // error is answered 550 without any 150.
                        return Transfer(listing.ToString(), (stream, text) =>
                        {
                            var bytes = Encoding.UTF8.GetBytes(text);
                            stream.Write(bytes, 0, bytes.Length);
                            return "226 Transfer complete";
                        });
                    case "RETR":
                        // The command is checked against FtpEnabledCommands before the provider is
                        // touched.
                        if (!_commands.fecDownload)
                            return NotEnabled();
                        if (!_provider.FileExists(path))
                            return "550 File not found";
                        return Transfer(path, (stream, file) =>
                        {
                            // The file streams straight onto the data socket. Transfer closes that
                            // stream after this returns, which marks the end of the file for the
                            // client.
                            using (var source = _provider.OpenFile(file, FileMode.Open, FileAccess.Read))
                                source.CopyTo(stream);
                            Action(FtpServerEvents.fseDownload, arg);
                            return "226 Transfer complete";
                        });
                    case "STOR":
                        if (!_commands.fecUpload)
                            return NotEnabled();
                        return Transfer(path, (stream, file) =>
                        {
                            // Reads the data stream to its end with unknown length (-1), no
                            // progress reporter and a fresh token; a false result is answered 550.
                            if (!_provider.UploadFileStream(file, stream, -1, null, new CancellationTokenSource()).Result)
                                return "550 Upload failed";
                            Action(FtpServerEvents.fseUpload, arg);
                            return "226 Transfer complete";
                        });
                    case "MKD":
                        if (!_commands.fecMakefolder)
                            return NotEnabled();
                        if (!_provider.CreateFolder(path, null))
                            return "550 Cannot create folder";
                        Action(FtpServerEvents.fseMakeDir, arg);
                        // The reply echoes the argument as typed, not the resolved path.
                        return "257 \"" + arg + "\" created";
                    case "RMD":
                        if (!_commands.fecDeleteFolder)
                            return NotEnabled();
                        if (!_provider.DeleteFolder(path))
                            return "550 Cannot remove folder";
                        Action(FtpServerEvents.fseDeleteFolder, arg);
                        return "250 Folder removed";
                    case "DELE":
                        if (!_commands.fecDeleteFile)
                            return NotEnabled();
                        if (!_provider.DeleteFile(path))
                            return "550 Cannot delete file";
                        Action(FtpServerEvents.fseDeleteFile, arg);
                        return "250 File deleted";
                    case "RNFR":
                        if (!_commands.fecRename)
                            return NotEnabled();
                        // Only existence is checked here; the source is kept as typed and the move
                        // itself is done by RNTO.
                        if (!_provider.FileExists(path) && !_provider.DirectoryExists(path))
                            return "550 No such file or folder";
                        _renameFrom = arg;
                        return "350 Ready for RNTO";
                    case "RNTO":
                        if (!_commands.fecRename)
                            return NotEnabled();
                        if (_renameFrom == null)
                            return "503 RNFR first";
                        // Cleared before the rename runs, so even a failed RNTO needs a new RNFR.
                        string from = _renameFrom;
                        _renameFrom = null;
                        if (!_provider.Rename(from.Replace('/', '\\'), path))
                            return "550 Cannot rename";
                        Action(FtpServerEvents.fseRename, from + " -> " + arg);
                        return "250 Renamed";
                    case "SIZE":
                        // SIZE is not gated by FtpEnabledCommands; GetFile returning null is
                        // answered 550.
                        var info = _provider.GetFile(path);
                        return info != null ? "213 " + info.FileSize : "550 File not found";
                }
            }
            catch (Exception ex)
            {
                // The inner exception is preferred because blocking on a task wraps provider
                // errors. Line breaks are replaced so a multi-line message cannot split the reply.
                return "550 " + (ex.InnerException ?? ex).Message.Replace("\r", " ").Replace("\n", " ");
            }
            // Reached only by verbs that pass the login check and match no case.
            return "502 Command not implemented";
        }

        string NotEnabled()
        {
            return "550 " + _commands.NotEnabledMessage;
        }

        void Action(FtpServerEvents action, string data)
        {
            // Every event carries the address captured in the constructor.
            if (OnFtpAction != null)
                OnFtpAction(this, new FtpActionEventArgs(action, data, _remoteAddress));
        }

        static string ListLine(FtpFileItem item)
        {
            // Items from the last 180 days show month, day and time; older ones show month, day
            // and year, in invariant-culture month names.
            string date = item.CreateDate.ToString(item.CreateDate > DateTime.Now.AddDays(-180) ? "MMM dd HH:mm" : "MMM dd  yyyy", CultureInfo.InvariantCulture);
            // Permissions, link count, owner and group are fixed text; only the type flag, the
            // size (right-aligned in 12 columns), the date and the name come from the item.
            return (item.IsFolder ? "drwxr-xr-x" : "-rw-r--r--") + " 1 owner group " + item.Length.ToString().PadLeft(12) + " " + date + " " + item.Name;
        }

        /// <summary>
        /// Opens the data connection (PASV or PORT given before), runs the operation over it and
        /// returns the operation's reply.
        /// </summary>
        string Transfer(string arguments, Func<WPTcpConnections.Client.NetworkStream, string, string> operation)
        {
            var op = new DataConnectionOperation() { Operation = operation, Arguments = arguments };
            // With no data connection prepared, the reply is 425 and no 150 is sent.
            if (_passive == null && _active == null)
                return "425 Use PASV or PORT first";
            Reply("150 Opening data connection");
            Socket socket;
            try
            {
                if (_passive != null)
                {
                    // Waits up to 30 seconds (30,000,000 microseconds) for the client to connect
                    // to the passive port; a timeout becomes a 425 reply.
                    if (!_passive.Server.Poll(30000000, SelectMode.SelectRead))
                        throw new IOException();
                    socket = _passive.AcceptSocket();
                }
                else
                {
                    // In active mode the server connects out to the address and port taken from
                    // PORT.
                    socket = new Socket(_active.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    socket.Connect(_active);
                }
            }
            catch
            {
                return "425 Cannot open data connection";
            }
            finally
            {
                // Runs whether or not the connection opened, so each PASV or PORT serves at most
                // one transfer.
                ClosePassive();
                _active = null;
            }
            // The data stream is disposed before the operation's reply is sent, so the client sees
            // the data connection close first. Exceptions from the operation reach Execute's catch
            // and become 550.
            using (var data = new WPTcpConnections.Client.NetworkStream(socket))
                return op.Operation(data, op.Arguments);
        }

        /// <summary>
        /// Does nothing when no listener is open, and always leaves _passive null.
        /// </summary>
        void ClosePassive()
        {
            if (_passive != null)
                _passive.Stop();
            _passive = null;
        }

        /// <summary>
        /// Order: stop any passive listener, shut down and close the control socket, return the
        /// listener's slot, then raise ClientDisconnected. Shutdown errors are ignored because the
        /// peer may already be gone.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return;
            ClosePassive();
            try { _client.Client.Shutdown(SocketShutdown.Both); } catch { }
            _client.Client.Close();
            if (MainListener != null && MainEvent != null)
                MainListener.CloseClient(MainEvent);
            if (ClientDisconnected != null)
                ClientDisconnected(this, EventArgs.Empty);
        }
    }
}
