// Stand-in for System.Windows.Threading.Dispatcher of Silverlight for Windows Phone: the phone's one UI
// thread. BeginInvoke queues work; Run pumps the queue on the thread that calls it (the device's UI loop).
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        Thread _thread;

        public bool CheckAccess() => _thread == null || Thread.CurrentThread == _thread;

        public void BeginInvoke(Action a) { _queue.Add(a); }

        public void BeginInvoke(Delegate d, params object[] args) { _queue.Add(() => d.DynamicInvoke(args)); }

        /// <summary>Runs queued work on the calling thread until the queue is closed.</summary>
        public void Run()
        {
            _thread = Thread.CurrentThread;
            foreach (var work in _queue.GetConsumingEnumerable())
                work();
        }
    }
}
