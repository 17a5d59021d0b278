using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using WPTcpConnections.Listener.Listeners;

namespace WPTcpConnections.Listener
{
    /// <summary>
    /// An accepted connection; e.UserToken is its AsyncUserToken.
    /// </summary>
    public class ClientConnectedArgs : EventArgs
    {
        public SocketAsyncEventArgs e;

        public ClientConnectedArgs(SocketAsyncEventArgs e)
        {
            this.e = e;
        }
    }

    /// <summary>
    /// A chunk of bytes read from a connection.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        public byte[] Data { get; private set; }

        public DataReceivedEventArgs(byte[] data)
        {
            Data = data;
        }

        public string GetAsString()
        {
            return Encoding.UTF8.GetString(Data);
        }
    }

    /// <summary>
    /// Accepts connections on one endpoint and raises ClientConnected for each. A connection that no
    /// handler takes over (AsyncUserToken.WillHandleByClient) is read here, each chunk raised as
    /// DataReceived, until it closes. A client that handles its connection gives its place back with
    /// CloseClient once it has closed it.
    /// </summary>
    internal class TcpListener : SocketListener
    {
        IPEndPoint _endPoint;

        public event EventHandler<ClientConnectedArgs> ClientConnected;
        public event EventHandler<DataReceivedEventArgs> DataReceived;

        public TcpListener(IPAddress address, int port, int maxConnections, int bufferSize)
            : base(maxConnections, bufferSize)
        {
            _endPoint = new IPEndPoint(address, port);
        }

        public void Start()
        {
            Listen(_endPoint);
        }

        public void CloseServer()
        {
            CloseListener();
        }

        public void CloseClient(SocketAsyncEventArgs e)
        {
            Release(e);
        }

        protected override void Accepted(SocketAsyncEventArgs e)
        {
            if (ClientConnected != null)
                ClientConnected(this, new ClientConnectedArgs(e));
            if (!((AsyncUserToken)e.UserToken).WillHandleByClient)
                Receive(e);
        }

        void Receive(SocketAsyncEventArgs e)
        {
            var socket = ((AsyncUserToken)e.UserToken).Socket;
            while (!socket.ReceiveAsync(e))
            {
                if (!Received(e))
                    return;
            }
        }

        protected override void Completed(SocketAsyncEventArgs e)
        {
            if (Received(e))
                Receive(e);
        }

        bool Received(SocketAsyncEventArgs e)
        {
            if (e.SocketError != SocketError.Success || e.BytesTransferred == 0)
            {
                Release(e);
                return false;
            }
            var data = new byte[e.BytesTransferred];
            Array.Copy(e.Buffer, e.Offset, data, 0, data.Length);
            if (DataReceived != null)
                DataReceived(this, new DataReceivedEventArgs(data));
            return true;
        }
    }
}
