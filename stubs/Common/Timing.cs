// Stand-in for the device maker's shared helper library, which cannot be had.
namespace Tobii.EyeX.Common.Timing
{
    using System.Diagnostics;

    /// <summary>A monotonic clock in milliseconds.</summary>
    public interface ITimestamper
    {
        long GetTimestampMs();
    }

    /// <summary>The monotonic clock of this machine.</summary>
    public class Timestamper : ITimestamper
    {
        public long GetTimestampMs()
        {
            return Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        }
    }
}
