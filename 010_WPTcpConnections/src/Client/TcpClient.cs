using System.Net.Sockets;

namespace WPTcpConnections.Client
{
    /// <summary>
    /// A connected socket (the command connection of an FTP client).
    /// </summary>
    public class TcpClient
    {
        public Socket Client { get; private set; }

        public TcpClient(Socket socket)
        {
            Client = socket;
        }

        public NetworkStream GetStream()
        {
            return new NetworkStream(Client);
        }
    }

    /// <summary>
    /// The stream of a connected socket; closing it closes the socket.
    /// </summary>
    public class NetworkStream : System.Net.Sockets.NetworkStream
    {
        public NetworkStream(Socket socket) : base(socket, true)
        {
        }
    }
}
