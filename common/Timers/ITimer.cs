namespace Tobii.EyeX.Configuration.Common.Timers
{
    using System;

    /// <summary>
    /// A timer that raises <see cref="Tick"/> every <see cref="Interval"/> while it runs.
    /// </summary>
    public interface ITimer
    {
        TimeSpan Interval { get; set; }

        bool IsEnabled { get; }

        event EventHandler Tick;

        void StartTimer();

        void StopTimer();
    }
}
