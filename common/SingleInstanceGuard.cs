namespace Tobii.EyeX.Configuration.Common
{
    using System;
    using System.Threading;
    using Tobii.Common.Logging;

    /// <summary>
    /// Lets one process of a kind run at a time. The first process that registers under a name
    /// owns a named mutex and waits on a named event; a later process with the same name finds
    /// the mutex taken, sets the event and is told not to run. The first process then raises
    /// <see cref="ExistingInstanceWasSignaledFromAnotherProcess"/> on its waiting thread.
    /// </summary>
    public sealed class SingleInstanceGuard : IDisposable
    {
        private readonly string _mutexName;

        private readonly string _eventName;

        private readonly ManualResetEvent _stopWaiting = new ManualResetEvent(false);

        private Mutex _mutex;

        private EventWaitHandle _signal;

        private Thread _waitThread;

        private bool _isDisposed;

        /// <summary>
        /// Creates a guard for the given name; nothing is registered until
        /// <see cref="TryRegisterNewInstance"/> is called.
        /// </summary>
        /// <param name="name">The name shared by every process of the kind, e.g. a GUID string.</param>
        public SingleInstanceGuard(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            _mutexName = name + ".Instance";
            _eventName = name + ".Signal";
        }

        /// <summary>
        /// Raised in the first process, on a thread of its own, each time another process with
        /// the same name tried to register.
        /// </summary>
        public event EventHandler ExistingInstanceWasSignaledFromAnotherProcess;

        /// <summary>
        /// Registers this process as the one instance of its kind.
        /// </summary>
        /// <returns>
        /// True when no other instance was registered; false when one was, in which case that
        /// instance has been signalled.
        /// </returns>
        public bool TryRegisterNewInstance()
        {
            if (_mutex != null)
            {
                return true;
            }

            // The event is created (or opened) before the mutex is looked at, so a second process
            // can always signal a first one that owns the mutex.
            _signal = new EventWaitHandle(false, EventResetMode.AutoReset, _eventName);

            bool createdNew;
            var mutex = new Mutex(false, _mutexName, out createdNew);
            if (!createdNew)
            {
                mutex.Dispose();
                this.LogInfo("Another instance is registered; signalling it.");
                _signal.Set();
                _signal.Dispose();
                _signal = null;
                return false;
            }

            _mutex = mutex;
            _waitThread = new Thread(WaitForSignals) { IsBackground = true, Name = nameof(SingleInstanceGuard) };
            _waitThread.Start();
            return true;
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _stopWaiting.Set();
            _waitThread?.Join();
            _signal?.Dispose();
            _mutex?.Dispose();
            _stopWaiting.Dispose();
        }

        private void WaitForSignals()
        {
            var handles = new WaitHandle[] { _stopWaiting, _signal };
            while (WaitHandle.WaitAny(handles) == 1)
            {
                ExistingInstanceWasSignaledFromAnotherProcess?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
