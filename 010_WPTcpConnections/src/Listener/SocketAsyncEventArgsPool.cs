/*
 * Keeps reusable SocketAsyncEventArgs objects in a stack, so the most recently returned one is
 * handed out first. Pop and Push lock on the stack so that several threads can share the pool.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;

namespace WPTcpConnections.Listener
{
    internal sealed class SocketAsyncEventArgsPool
    {
        Stack<SocketAsyncEventArgs> pool;
        internal SocketAsyncEventArgsPool(Int32 capacity)
        {
            // The capacity only presizes the stack and does not cap how many items can be pushed.
            this.pool = new Stack<SocketAsyncEventArgs>(capacity);
        }

        internal Int32 Count
        {
            get { 
                return this.pool.Count; 
            }
        }

        internal SocketAsyncEventArgs Pop()
        {
            lock (this.pool)
            {
                // Stack.Pop throws InvalidOperationException when the pool is empty.
                return this.pool.Pop();
            }
        }

        internal void Push(SocketAsyncEventArgs item)
        {
            if (item == null) { throw new ArgumentNullException("Items added to a SocketAsyncEventArgsPool cannot be null"); }
            lock (this.pool)
            {
                this.pool.Push(item);
            }
        }
    }
}
