/*
 * Pairs an operation delegate, which takes a network stream and a string and returns a string,
 * with its argument string.
 */
using System;
using Windows.Networking.Sockets;
using Windows.Networking;
using Windows.Storage;
using WPTcpConnections.FileSystemProviders;
using WPTcpConnections.FtpClient;

namespace WPTcpConnections.Ftp
{
    public class DataConnectionOperation
    {
        public Func<WPTcpConnections.Client.NetworkStream, string, string> Operation { get; set; }
        public string Arguments { get; set; }
    }
}
