/*
 * Declares an enumeration of eight server event kinds covering client connection, transfers,
 * deletions, renaming and directory creation.
 */
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using WPTcpConnections.FileSystemProviders;
using WPTcpConnections.Listener;

namespace WPTcpConnections.Ftp
{
    public enum FtpServerEvents { fseClientConnected, fseClientDisconnected, fseUpload, fseDownload, fseDeleteFile, fseDeleteFolder, fseRename, fseMakeDir };
}
