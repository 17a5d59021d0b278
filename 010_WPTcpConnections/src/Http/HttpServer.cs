using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using WPTcpConnections.Http.Messages;
using WPTcpConnections.Listener;
using WPTcpConnections.Listener.Listeners;

namespace WPTcpConnections.Http
{
    /// <summary>
    /// HTTP server: each request is read whole (headers and Content-Length body, up to the buffer
    /// size), parsed and raised as TextReceived; the handler answers with SendMessage, from any
    /// thread, which sends the response and closes the connection.
    /// </summary>
    public class HttpServer
    {
        readonly Listener _listener;

        public event EventHandler<HttpDataReceivedEventArgs> TextReceived;

        public HttpServer(int maxConnections, uint bufferSize)
        {
            _listener = new Listener(this, maxConnections, (int)bufferSize);
        }

        public void Start(IPEndPoint endPoint)
        {
            _listener.Start(endPoint);
        }

        /// <summary>
        /// The bound endpoint; when bound to any address, one of this device's network addresses, so
        /// it can be shown as the server's URL.
        /// </summary>
        public EndPoint LocalEndpoint
        {
            get
            {
                var endPoint = (IPEndPoint)_listener.LocalEndpoint;
                if (!endPoint.Address.Equals(IPAddress.Any))
                    return endPoint;
                var address = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return new IPEndPoint(address ?? IPAddress.Loopback, endPoint.Port);
            }
        }

        /// <summary>
        /// Sends the header text of response, then its FileStream (ContentLength bytes, or to its
        /// end when the length is unknown) when it is not text, and closes the connection of e.
        /// </summary>
        public void SendMessage(HttpResponseBase response, SocketAsyncEventArgs e)
        {
            _listener.Send(response, e);
        }

        public void CloseServer()
        {
            _listener.Close();
        }

        sealed class Listener : SocketListener
        {
            readonly HttpServer _server;

            public Listener(HttpServer server, int maxConnections, int bufferSize) : base(maxConnections, bufferSize)
            {
                _server = server;
            }

            public void Start(IPEndPoint endPoint) { Listen(endPoint); }

            public void Close() { CloseListener(); }

            protected override void Accepted(SocketAsyncEventArgs e)
            {
                Receive(e);
            }

            protected override void Completed(SocketAsyncEventArgs e)
            {
                if (e.LastOperation == SocketAsyncOperation.Receive)
                    Received(e);
                else
                    SendFile(e);
            }

            void Receive(SocketAsyncEventArgs e)
            {
                if (!((AsyncUserToken)e.UserToken).Socket.ReceiveAsync(e))
                    Received(e);
            }

            void Received(SocketAsyncEventArgs e)
            {
                if (e.SocketError != SocketError.Success || e.BytesTransferred == 0)
                {
                    Release(e);
                    return;
                }
                int received = e.Offset + e.BytesTransferred;
                HttpRequestBase request;
                bool more;
                try
                {
                    // Latin-1 keeps one char per byte, so a body comes through byte for byte.
                    string text = Encoding.Latin1.GetString(e.Buffer, 0, received);
                    int end = text.IndexOf("\r\n\r\n");
                    request = new HttpRequestBase(text);
                    more = (end < 0 || request.Headers.ContainsKey("Content-Length") && received - end - 4 < Convert.ToInt32(request.Headers["Content-Length"]))
                        && received < e.Buffer.Length;
                }
                catch
                {
                    Release(e);
                    return;
                }
                if (more)
                {
                    e.SetBuffer(received, e.Buffer.Length - received);
                    Receive(e);
                    return;
                }
                e.SetBuffer(0, e.Buffer.Length);
                var handler = _server.TextReceived;
                if (handler != null)
                    handler(_server, new HttpDataReceivedEventArgs(request, e));
            }

            public void Send(HttpResponseBase response, SocketAsyncEventArgs e)
            {
                var token = (AsyncUserToken)e.UserToken;
                lock (token)
                {
                    try
                    {
                        token.Socket.Send(Encoding.UTF8.GetBytes(response.GetMessageAsString()));
                        token.LastSendType = LastSendTypes.Text;
                        if (response.IsText() || response.FileStream == null)
                        {
                            Release(e);
                            return;
                        }
                        token.FileStream = response.FileStream;
                        token.TotalToBeSent = response.ContentLength;
                        token.AlreadySent = 0;
                        token.LastSendType = LastSendTypes.Binary;
                    }
                    catch
                    {
                        Release(e);
                        return;
                    }
                }
                SendFile(e);
            }

            /// <summary>
            /// Sends the next piece of the token's FileStream after each completed send, until
            /// TotalToBeSent bytes (all when it is negative) are sent or the stream ends.
            /// </summary>
            void SendFile(SocketAsyncEventArgs e)
            {
                var token = (AsyncUserToken)e.UserToken;
                try
                {
                    do
                    {
                        if (e.SocketError != SocketError.Success)
                        {
                            Release(e);
                            return;
                        }
                        long left = token.TotalToBeSent < 0 ? e.Buffer.Length : token.TotalToBeSent - token.AlreadySent;
                        int read = left <= 0 ? 0 : token.FileStream.Read(e.Buffer, 0, (int)Math.Min(left, e.Buffer.Length));
                        if (read == 0)
                        {
                            Release(e);
                            return;
                        }
                        token.AlreadySent += read;
                        e.SetBuffer(0, read);
                    }
                    while (!token.Socket.SendAsync(e));
                }
                catch
                {
                    Release(e);
                }
            }
        }
    }
}
