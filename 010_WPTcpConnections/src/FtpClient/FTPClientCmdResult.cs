/*
 * Declares a two-value enumeration, crOk and crError, for a client command's outcome.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using WPTcpConnections.Listener;

namespace WPTcpConnections.FtpClient
{
    public enum FTPClientCmdResult {crOk, crError};
}
