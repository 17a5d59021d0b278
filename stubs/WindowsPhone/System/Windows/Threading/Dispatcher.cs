// Stand-in for System.Windows.Threading.Dispatcher of Silverlight for Windows Phone: the phone's one UI
// thread. BeginInvoke queues work; Run pumps the queue on the thread that calls it (the device's UI loop)
// and installs a SynchronizationContext there, so that `await` on the UI thread comes back to it. An
// exception the work throws goes to Application.UnhandledException; if it stays unhandled the device shows it.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        Thread _thread;
        int _pending;
        long _lastWork = DateTime.UtcNow.Ticks;
        bool _stop;

        public bool CheckAccess() => _thread == null || Thread.CurrentThread == _thread;

        public void BeginInvoke(Action a)
        {
            Interlocked.Increment(ref _pending);
            _queue.Add(a);
        }

        public void BeginInvoke(Delegate d, params object[] args) => BeginInvoke(() => d.DynamicInvoke(args));

        /// <summary>Runs queued work on the calling thread until <see cref="Stop"/>.</summary>
        public void Run()
        {
            _thread = Thread.CurrentThread;
            _stop = false;
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
            Pump(() => _stop);
            _thread = null;
        }

        /// <summary>Ends <see cref="Run"/> once the work queued before is done.</summary>
        internal void Stop() => BeginInvoke(() => _stop = true);

        /// <summary>Runs queued work inside the current work (a modal wait, e.g. MessageBox.Show) until done.</summary>
        internal void PushFrame(Func<bool> done)
        {
            Interlocked.Decrement(ref _pending);
            try
            {
                Pump(() => done() || _stop);
            }
            finally
            {
                Interlocked.Increment(ref _pending);
            }
        }

        void Pump(Func<bool> done)
        {
            while (!done())
            {
                Action work;
                if (!_queue.TryTake(out work, 20))
                    continue;
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    var error = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    if (Application.Current == null || !Application.Current.RaiseUnhandledException(error))
                        WindowsPhone.PhoneState.Unhandled(error);
                }
                finally
                {
                    Interlocked.Decrement(ref _pending);
                    Interlocked.Exchange(ref _lastWork, DateTime.UtcNow.Ticks);
                }
            }
        }

        /// <summary>True when no work is queued or running (a modal wait counts as idle) and none ran for the time.</summary>
        internal bool IsIdle(TimeSpan quiet)
            => Volatile.Read(ref _pending) <= 0 && DateTime.UtcNow.Ticks - Interlocked.Read(ref _lastWork) >= quiet.Ticks;

        /// <summary>Runs the function on the UI thread and waits for its result (the device's way in).</summary>
        internal T Invoke<T>(Func<T> f)
        {
            if (CheckAccess())
                return f();
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                BeginInvoke(() =>
                {
                    try { result = f(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        /// <summary>Drops work left from an earlier run.</summary>
        internal void Clear()
        {
            Action work;
            while (_queue.TryTake(out work)) { }
            _pending = 0;
        }
    }

    public class DispatcherSynchronizationContext : SynchronizationContext
    {
        readonly Dispatcher _dispatcher;

        public DispatcherSynchronizationContext(Dispatcher dispatcher) { _dispatcher = dispatcher; }

        public override void Post(SendOrPostCallback d, object state) => _dispatcher.BeginInvoke(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => _dispatcher.Invoke(() => { d(state); return 0; });

        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>Stand-in for DispatcherTimer: Tick is raised on the UI thread every Interval while enabled.</summary>
    public class DispatcherTimer
    {
        Timer _timer;

        public TimeSpan Interval { get; set; }
        public bool IsEnabled => _timer != null;

        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            var interval = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
            Timer timer = null;
            timer = new Timer(_ => Deployment.Current.Dispatcher.BeginInvoke(() => { if (_timer == timer) Tick?.Invoke(this, EventArgs.Empty); }), null, interval, interval);
            _timer = timer;
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
