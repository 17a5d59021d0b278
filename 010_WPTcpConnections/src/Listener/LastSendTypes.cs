/*
 * Enumerates None, Text and Binary as the possible kinds of the last send.
 */
using Windows.Networking;
using Windows.Networking.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;

namespace WPTcpConnections.Listener
{
    public enum LastSendTypes { None, Text, Binary };
}
