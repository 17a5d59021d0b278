/*
 * Runs an FTP control connection over one TCP socket, which Login opens on first use and Close
 * disposes. Login and MakeFolder hand their work to background tasks and return tasks that a
 * TaskCompletionSource completes. Each step goes through sendCmd, which sends one command line,
 * reads one reply of up to 1024 bytes and parses the reply code from it. MakeFolder uses the
 * socket directly, so Login must have run first. Failures are reported inside the results rather
 * than as faulted tasks.
 */
using System;
using System.Net.Sockets;
using System.Net;
using Windows.Networking.Sockets;
using System.Threading.Tasks;
using System.Threading;
using System.Text;
using System.IO;

namespace WPTcpConnections.FtpClient
{
    public class FTPAsyncClient
    {
        /// <summary>
        /// Control socket: null until checkConnection creates it, then shared by every command.
        /// </summary>
        Socket _cmdClient;

        string _address;
        int _port;
        string _user = "anonymous";
        string _password = "anonymous@anonymous.com";

        /// <summary>
        /// ReadTimeout bounds both the connect wait and each reply wait, and WriteTimeout bounds
        /// each send.
        /// </summary>
        public TimeSpan ReadTimeout { get; set; }
        public TimeSpan WriteTimeout { get; set; }
        
        public FTPAsyncClient(string address, int port)
        {
            _address = address;
            _port = port;
        }

        public FTPAsyncClient(string address, int port, string userName, string password) :
            this(address, port)
        {
            _user = userName;
            _password = password;

            // Both timeouts are two seconds here.
            ReadTimeout = TimeSpan.FromMilliseconds(2000);
            WriteTimeout = TimeSpan.FromMilliseconds(2000);
        }

        /// <summary>
        /// Creates and connects the socket only when none exists yet. IPAddress.Parse needs a
        /// literal IPv4 address, and a host name makes it throw. The wait for the connect is
        /// limited to ReadTimeout.
        /// </summary>
        void checkConnection()
        {
            if (_cmdClient == null)
            {
                _cmdClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint ep = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(_address), _port);
                var autoResetEvent = new AutoResetEvent(false);

                var connectArgs = new SocketAsyncEventArgs
                { RemoteEndPoint = ep };

                connectArgs.Completed += delegate
                { autoResetEvent.Set(); };

                _cmdClient.ConnectAsync(connectArgs);
                autoResetEvent.WaitOne(ReadTimeout);
            }
        }

        /// <summary>
        /// Reads the server greeting, then sends USER and PASS. The result is an empty string on
        /// success and the exception's text on failure, so the returned task never faults.
        /// </summary>
        public Task<string> Login(CancellationTokenSource source)
        {
            var _compl = new TaskCompletionSource<string>();

            Task.Factory.StartNew(async delegate
            {
                try
                {
                    checkConnection();

                    // An empty command sends nothing, so this call only reads the greeting the
                    // server sends on connect.
                    FTPClientCmd res = await sendCmd("",     "", source);
                    logResult(res.ResponseCode.ToString());
                    res = await sendCmd("USER",    _user, source);
                    logResult(res.Response);

                    if (res.Result == FTPClientCmdResult.crError)
                        throw new Exception(res.Error);
                    // FTP reply codes of 400 and above mean failure, so the login stops here.
                    if (res.ResponseCode >= 400)
                        throw new Exception(res.Response);

                    res = await sendCmd("PASS",    _password, source);
                    logResult(res.Response);

                    if (res.Result == FTPClientCmdResult.crError)
                        throw new Exception(res.Error);
                    if (res.ResponseCode >= 400)
                        throw new Exception(res.Response);

                    _compl.SetResult("");
                }
                catch (Exception ex)
                {
                    _compl.SetResult(ex.ToString());
                }
             });    

            return _compl.Task;
        }

        /// <summary>
        /// Takes the code from the last line of the reply. For "230-Hi\r\n230 OK\r\n", dropping
        /// "\n" and splitting on "\r" gives "230-Hi" and "230 OK". The last of these is cut at its
        /// first space, giving 230. A line with no space makes Substring throw, and text that isn't
        /// a number makes Parse throw; both end in 0.
        /// </summary>
        int extractResultCode(string s)
        {
            var arr = s.Replace("\n", "").Split(new string[]{"\r" },
                    StringSplitOptions.RemoveEmptyEntries);

            string last = "";

            if (arr.Length > 0)
            {
                last = arr[arr.Length - 1];
            }
            try
            {
                string trunc = last.Substring(0, last.IndexOf(' '));
                return int.Parse(trunc.Trim());
            }
            catch { }

            return 0;
        }

        void logResult(string s)
        {

        }

        /// <summary>
        /// Returns true only for reply 257, the code FTP uses for a created directory.
        /// </summary>
        public Task<bool> MakeFolder(string newFolder, CancellationTokenSource cancel)
        {
            var _compl = new TaskCompletionSource<bool>();

            Task.Factory.StartNew(async delegate
            {
                var res = await sendCmd("MKD", newFolder, cancel);
                 _compl.SetResult(res.ResponseCode == 257);

            });

            return _compl.Task;
        }

        public void Close()
        {
            if (_cmdClient != null)
            {
                _cmdClient.Dispose();
            }
        }

        /// <summary>
        /// If the send completes later, returns false when WriteTimeout passes first. If it
        /// completes at once, returns true only when some bytes went out.
        /// </summary>
        bool sendBufferAsync(byte[] buffer)
        {
            ManualResetEvent writeBlock = new ManualResetEvent(false);

            SocketAsyncEventArgs writeArgs = new SocketAsyncEventArgs();
            writeArgs.SetBuffer(buffer, 0, buffer.Length);

            writeArgs.Completed +=
              delegate(object sender, SocketAsyncEventArgs args)
              {
                  writeBlock.Set();
              };

            var pending = _cmdClient.SendAsync(writeArgs);

            if (pending)
            {
                if (!writeBlock.WaitOne(WriteTimeout))
                    return false;
            }
            else
                return writeArgs.BytesTransferred > 0;

            return true;
        }

        /// <summary>
        /// Reads the reply with a single receive into a 1024-byte buffer, so a longer reply or one
        /// split across segments yields only its first part. Any exception becomes a result marked
        /// crError that carries the message.
        /// </summary>
        Task<FTPClientCmd> sendCmd(string cmd, string additional, CancellationTokenSource _cancelation)
        {
            var _compl = new TaskCompletionSource<FTPClientCmd>();

            var task = new Task(() =>
            {
                var res = new FTPClientCmd();

                // Sends "CMD argument" followed by CRLF, e.g. "USER anonymous" plus the line end.
                res.CMD = cmd + " " + additional + "\r\n";

                try
                {
                    if (cmd != "")
                        sendBufferAsync(Encoding.UTF8.GetBytes(res.CMD));

                    ManualResetEvent readBlock = new ManualResetEvent(false);

                    var buffer = new byte[1024];

                    SocketAsyncEventArgs readArgs = new SocketAsyncEventArgs();
                    readArgs.SetBuffer(buffer, 0, buffer.Length);

                    readArgs.Completed +=
                      delegate(object sender, SocketAsyncEventArgs args)
                      {
                          readBlock.Set();
                      };

                    var pending = _cmdClient.ReceiveAsync(readArgs);
                    // The IOException is caught below, so a timeout shows up as crError with the
                    // message "Timeout.".
                    if (pending && !readBlock.WaitOne(ReadTimeout))
                        throw new IOException("Timeout.");

                    // BytesTransferred is set both when the receive completes later and when it
                    // completes at once.
                    var response = Encoding.UTF8.GetString(buffer, 0, readArgs.BytesTransferred);

                    logResult(response);

                    res.Response = response;
                    res.ResponseCode = extractResultCode(response);
                    res.Result = FTPClientCmdResult.crOk;

                    _compl.SetResult(res);
                }
                catch (Exception ex)
                {
                    res.Error = ex.Message;
                    res.Result = FTPClientCmdResult.crError;

                    _compl.SetResult(res);
                }

            });

            task.Start();

            return _compl.Task;
        }
    }
}
