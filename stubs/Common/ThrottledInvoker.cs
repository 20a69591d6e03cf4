// Stand-in for the device maker's shared helper library, which cannot be had.
namespace Tobii.EyeX.Common.Utils
{
    using System;
    using System.Threading;

    /// <summary>
    /// Runs the action of the last <see cref="Trigger"/> once the given time has passed without
    /// another trigger; <see cref="Reset"/> drops the pending action.
    /// </summary>
    public class ThrottledInvoker
    {
        private readonly object _lock = new object();
        private readonly int _millisecondsBetweenEvents;
        private readonly Timer _timer;
        private Action _pendingAction;

        public ThrottledInvoker(int millisecondsBetweenEvents)
        {
            _millisecondsBetweenEvents = millisecondsBetweenEvents;
            _timer = new Timer(OnElapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Trigger(Action action)
        {
            lock (_lock)
            {
                _pendingAction = action;
                _timer.Change(_millisecondsBetweenEvents, Timeout.Infinite);
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                _pendingAction = null;
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        private void OnElapsed(object state)
        {
            Action action;
            lock (_lock)
            {
                action = _pendingAction;
                _pendingAction = null;
            }

            action?.Invoke();
        }
    }
}
