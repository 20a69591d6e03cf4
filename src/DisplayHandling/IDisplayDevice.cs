/*
 * A display device that groups one or more monitors, with its bounds and name; AddMonitor adds to
 * DisplayMonitors.
 */
namespace Tobii.EyeX.Configuration.DisplayHandling
{
    using System.Collections.Generic;
    using Common.DisplayHandling;

    public interface IDisplayDevice
    {
        string PresentationName { get; }
        string DisplayDeviceId { get; }
        bool IsDuplicated { get; }
        PixelRect Bounds { get; }
        IEnumerable<IScreen> DisplayMonitors { get; }

        void AddMonitor(IScreen monitor);
    }
}
