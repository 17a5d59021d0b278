using System;
using System.Net;
using System.Net.Sockets;

namespace WPTcpConnections.Listener.Listeners
{
    /// <summary>
    /// Accept loop shared by the servers: listens on one endpoint and hands each accepted socket,
    /// in a SocketAsyncEventArgs whose UserToken is an AsyncUserToken, to Accepted. At most
    /// maxConnections accepts are pending or served at once; Release frees a place.
    /// </summary>
    internal abstract class SocketListener
    {
        Socket _listenSocket;
        readonly SocketAsyncEventArgsPool _pool;
        readonly System.Threading.SemaphoreSlim _places;
        readonly int _bufferSize;

        protected SocketListener(int maxConnections, int bufferSize)
        {
            _bufferSize = bufferSize;
            _places = new System.Threading.SemaphoreSlim(maxConnections, maxConnections);
            _pool = new SocketAsyncEventArgsPool(maxConnections);
            for (int i = 0; i < maxConnections; i++)
            {
                var args = new SocketAsyncEventArgs();
                args.Completed += (s, e) => Completed(e);
                args.SetBuffer(new byte[bufferSize], 0, bufferSize);
                _pool.Push(args);
            }
        }

        public EndPoint LocalEndpoint { get { return _listenSocket.LocalEndPoint; } }

        protected void Listen(IPEndPoint endPoint)
        {
            _listenSocket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            _listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listenSocket.Bind(endPoint);
            _listenSocket.Listen(100);
            StartAccept(null);
        }

        protected void CloseListener()
        {
            var socket = _listenSocket;
            _listenSocket = null;
            socket?.Close();
        }

        /// <summary>An accepted connection; the subclass sends and receives on it.</summary>
        protected abstract void Accepted(SocketAsyncEventArgs e);

        /// <summary>Another operation (send or receive) of a connection completed.</summary>
        protected virtual void Completed(SocketAsyncEventArgs e) { }

        /// <summary>Closes the connection of e (unless its client handles that) and frees its place.</summary>
        protected void Release(SocketAsyncEventArgs e)
        {
            var token = (AsyncUserToken)e.UserToken;
            if (!token.WillHandleByClient)
            {
                try { token.Socket.Shutdown(SocketShutdown.Both); } catch { }
                token.Socket.Close();
            }
            token.FileStream?.Dispose();
            e.UserToken = null;
            e.AcceptSocket = null;
            e.SetBuffer(0, _bufferSize);
            _pool.Push(e);
            _places.Release();
        }

        void StartAccept(SocketAsyncEventArgs acceptArgs)
        {
            var listenSocket = _listenSocket;
            if (listenSocket == null)
                return;
            if (acceptArgs == null)
            {
                acceptArgs = new SocketAsyncEventArgs();
                acceptArgs.Completed += (s, e) => AcceptDone(e);
            }
            else
                acceptArgs.AcceptSocket = null;
            _places.Wait();
            try
            {
                if (!listenSocket.AcceptAsync(acceptArgs))
                    AcceptDone(acceptArgs);
            }
            catch (ObjectDisposedException)
            {
                _places.Release();
            }
        }

        void AcceptDone(SocketAsyncEventArgs acceptArgs)
        {
            if (acceptArgs.SocketError != SocketError.Success)
            {
                _places.Release();
                if (_listenSocket != null)
                    StartAccept(acceptArgs);
                return;
            }
            var e = _pool.Pop();
            e.AcceptSocket = acceptArgs.AcceptSocket;
            e.UserToken = new AsyncUserToken(acceptArgs.AcceptSocket);
            System.Threading.Tasks.Task.Run(() => Accepted(e));
            StartAccept(acceptArgs);
        }
    }
}
