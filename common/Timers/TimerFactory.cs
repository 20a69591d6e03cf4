namespace Tobii.EyeX.Configuration.Common.Timers
{
    /// <summary>
    /// Creates <see cref="DispatcherTimer"/>s, which tick on the dispatcher of the thread that
    /// asks for them.
    /// </summary>
    public class TimerFactory : ITimerFactory
    {
        public ITimer CreateTimer()
        {
            return new DispatcherTimer();
        }
    }
}
