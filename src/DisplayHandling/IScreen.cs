/*
 * One monitor, with its pixel bounds, native aspect ratio, instance id and index.
 */
namespace Tobii.EyeX.Configuration.DisplayHandling
{
    using Common.DisplayHandling;

    public interface IScreen
    {
        PixelRect Bounds { get; }
        AspectRatio NativeAspectRatio { get; }
        string MonitorInstanceId { get; }
        int MonitorIndex { get; }
    }
}
