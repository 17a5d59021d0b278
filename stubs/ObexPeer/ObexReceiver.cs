// Stand-in for the OBEX Object Push server of a Bluetooth device, over TCP on 127.0.0.1: takes CONNECT, PUT in
// parts (Name, Length, Body, End of Body headers) and DISCONNECT, and saves each object it receives in its
// folder under the object's name. It answers CONNECT with its maximum packet length (MaxPacket) and refuses a
// longer packet with Bad Request, closing the connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ObexPeer
{
    public sealed class ObexReceiver : IDisposable
    {
        /// <summary>What one PUT brought: the object's name, the Length header of the PUT and of the CONNECT before it, and its bytes.</summary>
        public sealed class ReceivedFile
        {
            public string Name;
            public long Length;
            public long ConnectLength;
            public byte[] Data;
        }

        /// <summary>The longest OBEX packet this device takes.</summary>
        public int MaxPacket { get; set; } = 0xFFFF;
        readonly string _folder;
        readonly TcpListener _listener;

        public event EventHandler<ReceivedFile> Received;

        public ObexReceiver(string folder, int port = 0)
        {
            _folder = folder;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public List<ReceivedFile> Files { get; } = new List<ReceivedFile>();

        public void Start()
        {
            Directory.CreateDirectory(_folder);
            _listener.Start();
            Task.Run(AcceptAll);
        }

        async Task AcceptAll()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                long connectLength = -1;
                ReceivedFile current = null;
                var body = new MemoryStream();
                try
                {
                    while (true)
                    {
                        byte[] head = ReadExactly(stream, 3);
                        if (head == null)
                            return;
                        int length = head[1] << 8 | head[2];
                        if (length > MaxPacket)
                        {
                            Reply(stream, 0xC0, null); // bad request
                            return;
                        }
                        byte[] rest = ReadExactly(stream, length - 3);
                        switch (head[0])
                        {
                            case 0x80: // CONNECT: version, flags, max packet length, then headers
                                connectLength = Headers(rest, 4, null, null);
                                Reply(stream, 0xA0, new byte[] { 0x10, 0x00, (byte)(MaxPacket >> 8), (byte)(MaxPacket & 0xFF) });
                                break;
                            case 0x02: // PUT, more to come
                            case 0x82: // PUT, final
                                if (current == null)
                                    current = new ReceivedFile { Length = -1, ConnectLength = connectLength };
                                long announced = Headers(rest, 0, current, body);
                                if (announced >= 0)
                                    current.Length = announced;
                                if (head[0] == 0x02)
                                {
                                    Reply(stream, 0x90, null);
                                    break;
                                }
                                current.Data = body.ToArray();
                                File.WriteAllBytes(Path.Combine(_folder, Path.GetFileName(current.Name ?? "unnamed")), current.Data);
                                lock (Files)
                                    Files.Add(current);
                                Received?.Invoke(this, current);
                                current = null;
                                body = new MemoryStream();
                                Reply(stream, 0xA0, null);
                                break;
                            case 0x81: // DISCONNECT
                                Reply(stream, 0xA0, null);
                                return;
                            default:
                                Reply(stream, 0xD1, null); // not implemented
                                break;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>Reads the headers from offset on: the Name and Body parts go to file and body; returns the Length header's value, or -1.</summary>
        static long Headers(byte[] packet, int offset, ReceivedFile file, Stream body)
        {
            long length = -1;
            while (offset < packet.Length)
            {
                byte id = packet[offset];
                switch (id >> 6)
                {
                    case 0: // null-terminated big-endian UTF-16 text, 2-byte length
                    case 1: // bytes, 2-byte length
                        int size = packet[offset + 1] << 8 | packet[offset + 2];
                        if (id == 0x01 && file != null)
                            file.Name = Encoding.BigEndianUnicode.GetString(packet, offset + 3, size - 3).TrimEnd('\0');
                        else if ((id == 0x48 || id == 0x49) && body != null)
                            body.Write(packet, offset + 3, size - 3);
                        offset += size;
                        break;
                    case 2: // one byte
                        offset += 2;
                        break;
                    default: // four bytes
                        long value = (long)packet[offset + 1] << 24 | (long)packet[offset + 2] << 16 | (long)packet[offset + 3] << 8 | packet[offset + 4];
                        if (id == 0xC3)
                            length = value;
                        offset += 5;
                        break;
                }
            }
            return length;
        }

        static void Reply(Stream stream, byte code, byte[] data)
        {
            int length = 3 + (data?.Length ?? 0);
            var packet = new byte[length];
            packet[0] = code;
            packet[1] = (byte)(length >> 8);
            packet[2] = (byte)length;
            data?.CopyTo(packet, 3);
            stream.Write(packet, 0, length);
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
