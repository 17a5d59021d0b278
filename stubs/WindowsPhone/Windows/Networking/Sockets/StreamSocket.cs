// Stand-in for Windows.Networking.Sockets.StreamSocket and SocketProtectionLevel of Windows Phone 8,
// over a real System.Net.Sockets TCP connection (and SslStream for SSL). A service name that is no port (a
// Bluetooth service id, e.g. OBEX push {00001105-...}) is a service of a paired device: the connection goes to
// host:port of the device's stand-in, its HostName from PeerFinder (see Proximity/PeerFinder.cs).
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Buffer = Windows.Storage.Streams.Buffer;

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel
    {
        PlainSocket = 0,
        Ssl = 1,
        SslAllowNullEncryption = 2
    }

    public sealed class StreamSocket : IDisposable
    {
        TcpClient _client;
        Stream _stream;

        public StreamSocket()
        {
            InputStream = new SocketInputStream(this);
            OutputStream = new SocketOutputStream(this);
        }

        public IInputStream InputStream { get; }
        public IOutputStream OutputStream { get; }

        internal Stream Stream => _stream ?? throw new InvalidOperationException("The socket is not connected.");

        public Task ConnectAsync(HostName remoteHostName, string remoteServiceName) =>
            ConnectAsync(remoteHostName, remoteServiceName, SocketProtectionLevel.PlainSocket);

        public async Task ConnectAsync(HostName remoteHostName, string remoteServiceName, SocketProtectionLevel protectionLevel)
        {
            _client = new TcpClient();
            if (int.TryParse(remoteServiceName, out int port))
                await _client.ConnectAsync(remoteHostName.RawName, port);
            else
            {
                int colon = remoteHostName.RawName.LastIndexOf(':');
                await _client.ConnectAsync(remoteHostName.RawName.Substring(0, colon), int.Parse(remoteHostName.RawName.Substring(colon + 1)));
            }
            _stream = _client.GetStream();
            if (protectionLevel != SocketProtectionLevel.PlainSocket)
                await UpgradeToSslAsync(protectionLevel, remoteHostName);
        }

        public async Task UpgradeToSslAsync(SocketProtectionLevel protectionLevel, HostName validationHostName)
        {
            // protectionLevel is ignored, so SslAllowNullEncryption negotiates like Ssl under
            // SslStream's default policy, which requires encryption, unlike the platform option
            // that accepts null ciphers.
            var ssl = new SslStream(_stream, false);
            await ssl.AuthenticateAsClientAsync(validationHostName.RawName);
            _stream = ssl;
        }

        public void Dispose()
        {
            _stream?.Dispose();
            _client?.Dispose();
        }

        sealed class SocketInputStream : IInputStream
        {
            readonly StreamSocket _socket;
            public SocketInputStream(StreamSocket socket) { _socket = socket; }

            public async Task<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
            {
                var target = (Buffer)buffer;
                // options is ignored: this returns whatever one stream read yields, while the
                // platform waits for all count bytes unless Partial is set.
                int read = await _socket.Stream.ReadAsync(target.Data, 0, (int)Math.Min(count, target.Capacity));
                target.Length = (uint)read;
                return target;
            }

            public void Dispose() { }
        }

        sealed class SocketOutputStream : IOutputStream
        {
            readonly StreamSocket _socket;
            public SocketOutputStream(StreamSocket socket) { _socket = socket; }

            public async Task<uint> WriteAsync(IBuffer buffer)
            {
                var source = (Buffer)buffer;
                await _socket.Stream.WriteAsync(source.Data, 0, (int)source.Length);
                return source.Length;
            }

            public async Task<bool> FlushAsync()
            {
                await _socket.Stream.FlushAsync();
                return true;
            }

            public void Dispose() { }
        }
    }
}
