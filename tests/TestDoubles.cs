namespace Tobii.EyeX.Configuration.Tests
{
    using System;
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
}
