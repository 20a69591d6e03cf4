// The tests share process-wide state (the tracker settings file's variable, the local application data folder, the
// exit code) that some of them set and others read, so no two tests run at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tobii.EyeX.Configuration.Tests
{
    using System;
    using Xunit;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.Common.Timers;

    /// <summary>Runs each action at once on the caller's thread, as if it were the user interface's.</summary>
    internal sealed class SynchronousInvoker : IInvoker
    {
        public void BeginInvoke(Action action)
        {
            action();
        }

        public void Invoke(Action action)
        {
            action();
        }
    }

    /// <summary>Hands out the test's own timer.</summary>
    internal sealed class TestTimerFactory : ITimerFactory
    {
        private readonly ITimer _timer;

        public TestTimerFactory(ITimer timer)
        {
            _timer = timer;
        }

        public ITimer CreateTimer()
        {
            return _timer;
        }
    }

    /// <summary>
    /// A timer whose ticks the test raises.
    /// </summary>
    internal sealed class ManualTimer : ITimer
    {
        public event EventHandler Tick;

        public TimeSpan Interval { get; set; }

        public bool IsEnabled { get; private set; }

        public void StartTimer()
        {
            IsEnabled = true;
        }

        public void StopTimer()
        {
            IsEnabled = false;
        }

        public void RaiseTick()
        {
            Assert.True(IsEnabled);
            IsEnabled = false;
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
