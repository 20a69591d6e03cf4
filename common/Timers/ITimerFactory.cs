namespace Tobii.EyeX.Configuration.Common.Timers
{
    /// <summary>
    /// Creates timers.
    /// </summary>
    public interface ITimerFactory
    {
        ITimer CreateTimer();
    }
}
