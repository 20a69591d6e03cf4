namespace Tobii.EyeX.Configuration.Common.Timers
{
    using System;

    /// <summary>
    /// An <see cref="ITimer"/> on the WPF dispatcher of the thread that creates it: the ticks
    /// run on that thread, so handlers may touch its user interface.
    /// </summary>
    public class DispatcherTimer : ITimer
    {
        private readonly System.Windows.Threading.DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer();

        public DispatcherTimer()
        {
            _timer.Tick += (sender, args) => Tick?.Invoke(this, args);
        }

        public event EventHandler Tick;

        public TimeSpan Interval
        {
            get { return _timer.Interval; }
            set { _timer.Interval = value; }
        }

        public bool IsEnabled => _timer.IsEnabled;

        /// <summary>Starts the timer; the first tick comes one interval later.</summary>
        public void StartTimer()
        {
            _timer.Start();
        }

        /// <summary>Stops the timer; a later start counts the interval afresh.</summary>
        public void StopTimer()
        {
            _timer.Stop();
        }
    }
}
