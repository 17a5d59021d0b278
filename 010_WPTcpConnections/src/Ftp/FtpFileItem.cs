/*
 * Plain data carriers for the FTP layer: a directory entry with name, timestamp, size and folder
 * flag; the arguments that report one client action with its data and remote address; and an empty
 * marker for a disconnect.
 */
using System;
using System.Net.Sockets;
using WPTcpConnections.Client;
using WPTcpConnections.FileSystemProviders;

namespace WPTcpConnections.Ftp
{
    public class FtpFileItem
    {
        public String Name { get; set; }
        public DateTime CreateDate { get; set; }
        public long Length { get; set; }
        public bool IsFolder { get; set; }

        public FtpFileItem()
        {
            // CreateDate holds the local time of construction until a caller sets a real
            // timestamp.
            CreateDate = DateTime.Now;
        }

    }

    public class FtpActionEventArgs : EventArgs
    {
        public FtpServerEvents Action { get; set; }
        public String ActionData { get; set; }
        public String RemoteAddress { get; set; }

        public FtpActionEventArgs(FtpServerEvents action, String data, String remoteAddress)
        {
            this.Action = action;
            this.ActionData = data;
            this.RemoteAddress = remoteAddress;
        }
    }

    class FtpClientDisconnected : EventArgs
    { }
}
