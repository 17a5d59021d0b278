/*
 * Event argument carriers for the HTTP side: one pairs a parsed request with the socket event it
 * arrived on, the other carries a socket error code.
 */
using System;
using System.Net.Sockets;
using WPTcpConnections.Http.Messages;
using WPTcpConnections.Listener;

namespace WPTcpConnections.Http
{
    public class HttpDataReceivedEventArgs : EventArgs
    {
        public HttpRequestBase HttpRequest;
        public SocketAsyncEventArgs e;

        public HttpDataReceivedEventArgs(HttpRequestBase request, SocketAsyncEventArgs ev)
        {
            HttpRequest = request;
            e = ev;
        }
    }

    public class OnErrorEventArgs : EventArgs
    {
        public SocketError e;

        public OnErrorEventArgs(SocketError ev)
        {
            e = ev;
        }
    }
}
