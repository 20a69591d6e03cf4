/*
 * Models one display output that can have several screens attached. Screens are added one at a
 * time through AddMonitor, which keeps them in order, takes the newest screen's bounds as the
 * device bounds and extends the presentation name. A device with more than one screen counts as
 * duplicated.
 */
using System.Linq;
using System.Collections.Generic;
using Tobii.EyeX.Configuration.Common.DisplayHandling;

namespace Tobii.EyeX.Configuration.DisplayHandling
{
    public class DisplayDevice : IDisplayDevice
    {
        private readonly List<IScreen> _monitors;

        public DisplayDevice(string displayDeviceId)
        {
            DisplayDeviceId = displayDeviceId;
            PresentationName = string.Empty;
            _monitors = new List<IScreen>();
            Bounds = new PixelRect(0, 0, 0, 0);
        }

        public string DisplayDeviceId
        {
            get;
            private set;
        }

        public bool IsDuplicated
        {
            // True only once two or more monitors have been added.
            get { return DisplayMonitors.Count() > 1; }
        }

        public PixelRect Bounds
        {
            get;
            private set;
        }

        public string PresentationName
        {
            get;
            private set;
        }

        public IEnumerable<IScreen> DisplayMonitors
        {
            get { return _monitors; }
        }

        public void AddMonitor(IScreen monitor)
        {
            _monitors.Add(monitor);
            // Each added monitor overwrites Bounds, so the last one added wins.
            Bounds = monitor.Bounds;

            if (!string.IsNullOrEmpty(PresentationName))
            {
                PresentationName += " | ";
            }

            // The name uses 1-based numbers joined by " | ", so monitors with indices 0 and 2 give
            // "1 | 3".
            PresentationName += (monitor.MonitorIndex + 1);
        }
    }
}
