namespace Tobii.EyeX.Configuration.DisplayHandling
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Media;

    using Microsoft.Win32;

    using Tobii.EyeX.Common;
    using Tobii.EyeX.Common.Extensions;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.Common.DisplayHandling;
    using Tobii.EyeX.Configuration.Common.Extensions;
    using Tobii.EyeX.Configuration.Common.Presentation;
    using Tobii.EyeX.Configuration.TetConfig;

    /// <summary>
    /// A singleton providing functionality to query the virtual screen hosting the connected eye trackers.
    /// </summary>
    public sealed class VirtualScreen : DisposableBase, IVirtualScreen
    {
        #region members

        private readonly object _lockObject = new object();

        private readonly ITetConfigNativeMethods _tetConfig;

        private readonly List<IDisplayDevice> _allSystemDisplayDevices;

        /// <summary>
        /// Volatile so a second thread sees Init as done without taking the lock.
        /// </summary>
        private volatile bool _initiated;

        #endregion

        #region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="VirtualScreen"/> class.
        /// </summary>
        /// <param name="tetConfig">Tet config dependency.</param>
        public VirtualScreen(ITetConfigNativeMethods tetConfig)
        {
            _allSystemDisplayDevices = new List<IDisplayDevice>();

            _tetConfig = tetConfig;

            // eventing
            SystemEvents.DisplaySettingsChanged += SystemEventsOnDisplaySettingsChanged;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Initializes this with the monitors in the system.
        /// </summary>
        public void Init()
        {
            // Init runs the enumeration at most once; later refreshes come only from
            // display-setting changes. The check and set are not atomic, so two concurrent first
            // calls can both refresh.
            if (_initiated)
            {
                return;
            }

            Refresh();

            _initiated = true;
        }

        #endregion public methods

        #region events

        /// <summary>
        /// Event fired when the virtual screen settings have changed.
        /// </summary>
        public event EventHandler DisplaySettingsChanged;

        #endregion events

        #region properties
        /// <summary>
        /// Gets the list of all system display devices.
        /// </summary>
        /// <returns>The list of all system display devices.</returns>
        public IEnumerable<IDisplayDevice> AllSystemDisplayDevices
        {
            get
            {
                lock (_lockObject)
                {
                    // Returns a copy, so callers enumerating it do not race with a refresh that
                    // clears and refills the list.
                    return _allSystemDisplayDevices.ToList();
                }
            }
        }

        /// <summary>
        /// Gets the number of display devices.
        /// </summary>
        /// <returns>The number of display devices.</returns>
        public int DisplayDevicesCount
        {
            get
            {
                lock (_lockObject)
                {
                    return _allSystemDisplayDevices.Count;
                }
            }
        }
        
        /// <summary>
        /// Gets the aspect ratio of the combined display devices.
        /// </summary>
        /// <returns>The aspect ratio of the combined display devices.</returns>
        public double AspectRatio
        {
            get
            {
                var virtualScreenBounds = GetRawBounds();
                // A zero height happens when there are no devices (empty bounds); falling back to
                // 1 avoids dividing by zero.
                if (virtualScreenBounds.Height > 0)
                {
                    return virtualScreenBounds.Width / virtualScreenBounds.Height;
                }

                return 1;
            }
        }

        /// <summary>
        /// Gets a view into the list of display devices containing their bounds (normalized with respect
        /// to the virtual screen bounds) and aspect ratios.
        /// </summary>
        /// <returns>A view into the display device list.</returns>
        public IEnumerable<DisplayDeviceViewInfo> NormalizedDisplayDeviceViewInfo
        {
            get
            {
                // The lock is held while the caller iterates, since this is an iterator; it is
                // taken on the first MoveNext and released when enumeration ends or is disposed.
                lock (_lockObject)
                {
                    var virtualScreenBounds = GetRawBounds();
                    foreach (var displayDevice in _allSystemDisplayDevices)
                    {
                        var displayDeviceBounds = displayDevice.Bounds;
                        yield return new DisplayDeviceViewInfo(
                            Normalize(displayDeviceBounds, virtualScreenBounds),
                            new AspectRatio(displayDeviceBounds),
                            displayDevice.PresentationName,
                            displayDevice.DisplayDeviceId,
                            displayDevice.DisplayMonitors.ToList());
                    }
                }
            }
        }

        /// <summary>
        /// Gets the primary display device which is the one with left and top coordinates closest to zero.
        /// </summary>
        /// <returns>The primary display device which is the one with left and top coordinates closest to zero.</returns>
        public IDisplayDevice PrimaryDisplayDevice
        {
            get
            {
                lock (_lockObject)
                {
                    // With more than one device at the origin, for example with mirrored displays,
                    // the first one is taken.
                    return _allSystemDisplayDevices?.FirstOrDefault(x => x.Bounds.Left.IsCloseToZero() && x.Bounds.Top.IsCloseToZero());
                }
            }
        }

        #endregion

        #region handling eye tracker links

        /// <summary>
        /// Gets the physical bounds of the monitor identified by its monitor instance identifier.
        /// </summary>
        public PixelRect GetScreenBounds(string monitorInstanceId)
        {
            // When no monitor matches, FindScreen returns null and the bounds are empty.
            var screen = FindScreen(monitorInstanceId);
            return screen != null ? screen.Bounds : new PixelRect(Rect.Empty);
        }

        /// <summary>
        /// Identify the screens
        /// </summary>
        /// <param name="visual">The visual root from the application</param>
        public void Identify(Visual visual)
        {
            lock (_lockObject)
            {
                foreach (var displayDevice in _allSystemDisplayDevices)
                {
                    MonitorIdentificationWindow.Display(displayDevice.PresentationName, displayDevice.Bounds.ToDiuRect(visual));
                }
            }
        }

        /// <summary>
        /// Find the monitor matching the monitor instance Identifier in any of the system display devices.
        /// </summary>
        /// <param name="monitorInstanceId">The monitor instance identifier.</param>
        /// <returns>The monitor or null if not found.</returns>
        public IScreen FindScreen(string monitorInstanceId)
        {
            if (monitorInstanceId == null)
            {
                return null;
            }

            lock (_lockObject)
            {
                foreach (var displayDevice in _allSystemDisplayDevices)
                {
                    foreach (var screen in displayDevice.DisplayMonitors)
                    {
                        // Ordinal comparison: ids match only when exactly equal, including case.
                        if (string.Equals(screen.MonitorInstanceId, monitorInstanceId, StringComparison.Ordinal))
                        {
                            return screen;
                        }
                    }
                }
            }

            // Default return value is null.
            return null;
        }

        /// <summary>
        /// Find the display device matching the monitorInstanceId.
        /// </summary>
        /// <param name="monitorInstanceId">The monitor instance identifier.</param>
        /// <returns>The IDisplayDevice or null if not found.</returns>
        public IDisplayDevice FindDisplayDevice(string monitorInstanceId)
        {
            lock (_lockObject)
            {
                // Unlike FindScreen there is no null guard; a monitor whose MonitorInstanceId is
                // null throws here.
                return _allSystemDisplayDevices
                    .FirstOrDefault(x => x.DisplayMonitors.Any(y => y.MonitorInstanceId.Equals(monitorInstanceId)));
            }
        }

        /// <summary>
        /// Find the display device whose left coordinate is the closest one to the right of the display device holding the monitor.
        /// </summary>
        /// <param name="monitorInstanceId">The monitor instance identifier.</param>
        /// <returns>The next IDisplayDevice or null if no other display device is to the right.</returns>
        public IDisplayDevice GetNextDisplayDevice(string monitorInstanceId)
        {
            if (monitorInstanceId == null)
            {
                return null;
            }

            // Looked up before taking the lock; FindDisplayDevice locks on its own, and the
            // monitor lock is re-entrant anyway.
            var monitorDisplayDevice = FindDisplayDevice(monitorInstanceId);
            if (monitorDisplayDevice == null)
            {
                return null;
            }

            lock (_lockObject)
            {
                if (!_allSystemDisplayDevices.Any())
                {
                    return null;
                }

                if (_allSystemDisplayDevices.Count() == 1)
                {
                    // No other display device to get if there is only one.
                    return null;
                }

                // Only left edges are compared, so vertically stacked devices with the same Left
                // are never next to one another. Example: lefts 0, 1920, 3840 from 0 gives 1920.
                return _allSystemDisplayDevices
                    .Where(d => d.Bounds.Left > monitorDisplayDevice.Bounds.Left)
                    .OrderBy(d => d.Bounds.Left)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Find the display device whose left coordinate is the closest one to the left of the display device holding the monitor.
        /// </summary>
        /// <param name="monitorInstanceId">The monitor instance identifier.</param>
        /// <returns>The previous IDisplayDevice or null if no other display device is to the left.</returns>
        public IDisplayDevice GetPreviousDisplayDevice(string monitorInstanceId)
        {
            if (monitorInstanceId == null)
            {
                return null;
            }

            var monitorDisplayDevice = FindDisplayDevice(monitorInstanceId);
            if (monitorDisplayDevice == null)
            {
                return null;
            }

            lock (_lockObject)
            {
                if (!_allSystemDisplayDevices.Any())
                {
                    return null;
                }

                if (_allSystemDisplayDevices.Count() == 1)
                {
                    // No other display device to get if there is only one.
                    return null;
                }

                // Ordered ascending, so LastOrDefault gives the nearest device on the left.
                // Example: lefts 0, 1920, 3840 from 3840 gives 1920.
                return _allSystemDisplayDevices
                    .Where(d => d.Bounds.Left < monitorDisplayDevice.Bounds.Left)
                    .OrderBy(d => d.Bounds.Left)
                    .LastOrDefault();
            }
        }

        /// <summary>
        /// Check if the monitor has correct aspect ratio with the monitor instance id
        /// </summary>
        /// <param name="monitorInstanceId">The monitor instance identifier.</param>
        /// <returns>Aspect ratio can be not correct if value == false </returns>
        public bool MonitorHasRecommendedAspectRatio(string monitorInstanceId)
        {
            var screen = FindScreen(monitorInstanceId);
            if (screen == null)
            {
                // An unknown or null id counts as recommended, so no warning is raised for a
                // monitor that cannot be found.
                return true;
            }

            var monitorAspectRatio = new AspectRatio(screen.Bounds);
            var correctAspectRatio = screen.NativeAspectRatio;

            // The current bounds ratio is compared with the native-resolution ratio within 0.001,
            // ignoring orientation, so a rotated monitor still matches.
            return monitorAspectRatio.IsSameIgnoreOrientation(correctAspectRatio, 0.001);
        }

        #endregion handling eye tracker links

        #region helpers

        protected override void Dispose(bool disposeManaged)
        {
            SystemEvents.DisplaySettingsChanged -= SystemEventsOnDisplaySettingsChanged;
        }

        /// <summary>
        /// Calculate a normalized rectangle equivalent to the input rect using the a bounds as a reference
        /// </summary>
        /// <param name="rect">The rectangle to normalize</param>
        /// <param name="withRespectTo">The rectangle to normalize against</param>
        /// <returns> the normalized rectangle</returns>
        private static Rect Normalize(PixelRect rect, PixelRect withRespectTo)
        {
            // Maps into 0..1 of the virtual screen. Example: a 1920x1080 device at (1920,0) inside
            // a 3840x1080 virtual screen gives (0.5, 0, 0.5, 1).
            return new Rect((rect.Left - withRespectTo.Left) / withRespectTo.Width, (rect.Top - withRespectTo.Top) / withRespectTo.Height, rect.Width / withRespectTo.Width, rect.Height / withRespectTo.Height);
        }

        private void InitializeScreens(IEnumerable<IDisplayDevice> displayDeviceList)
        {
            lock (_lockObject)
            {
                // Clear and refill happen under one lock so readers holding the lock never see a
                // half-filled list. The enumeration (native calls) runs inside this lock because
                // the iterator is lazy.
                _allSystemDisplayDevices.Clear();
                foreach (var displayDevice in displayDeviceList)
                {
                    _allSystemDisplayDevices.Add(displayDevice);
                }
            }
        }

        private IEnumerable<DisplayDevice> EnumerateTetConfigScreens()
        {
            var displayDeviceIndex = 0;
            var globalScopedMonitorIndex = 0;
            while (true)
            {
                // Enumeration stops at the first index that returns a null name, so indices are
                // assumed to be contiguous.
                var displayDeviceName = _tetConfig.GetDisplayDeviceName(displayDeviceIndex);
                if (displayDeviceName == null)
                {
                    yield break;
                }

                var displayDevice = new DisplayDevice(displayDeviceName);

                // Enumerate monitors belonging to this display device
                var monitorIndex = 0;
                while (true)
                {
                    var monitorDeviceName = _tetConfig.GetMonitorDeviceName(displayDeviceName, monitorIndex);
                    if (monitorDeviceName == null)
                    {
                        break;
                    }

                    try
                    {
                        var instanceId = _tetConfig.GetMonitorByDeviceName(monitorDeviceName);
                        PixelSize nativeResolution;
                        var bounds = _tetConfig.GetDisplayDeviceBounds(instanceId);
                        try
                        {
                            nativeResolution = _tetConfig.GetNativeResolution(instanceId);
                        }
                        catch (ConfigurationException)
                        {
                            var message = string.Format(CultureInfo.CurrentCulture, nameof(VirtualScreen) + ": GetNativeResolution of monitorInstanceId with device name {0} failed! We estimate to scrren bounds with width = {1} and height = {2}", monitorDeviceName, bounds.Width, bounds.Height);
                            this.LogWarning(message);
                            // Without a native resolution, the current bounds are used, so
                            // MonitorHasRecommendedAspectRatio then reports true for this monitor.
                            nativeResolution = new PixelSize(bounds.Width, bounds.Height);
                        }
                        
                        var nativeAspectRatio = new AspectRatio(nativeResolution);
                        displayDevice.AddMonitor(new TetScreen(instanceId, nativeAspectRatio, bounds, globalScopedMonitorIndex));
                        // Both counters advance on success and failure alike; otherwise a failing
                        // monitor would be queried forever, and global indices would shift for
                        // later monitors.
                        ++monitorIndex;
                        ++globalScopedMonitorIndex;
                    }
                    catch (ConfigurationException ex)
                    {
                        this.LogWarning($"{nameof(VirtualScreen)}: Failed to get monitor instance id or bounds for monitorDeviceName {monitorDeviceName} : {ex}");
                        ++monitorIndex;
                        ++globalScopedMonitorIndex;
                    }
                }

                // A device is yielded even if all of its monitors failed, so it can have no
                // monitors.
                yield return displayDevice;
                ++displayDeviceIndex;
            }
        }

        private PixelRect GetRawBounds()
        {
            lock (_lockObject)
            {
                if (_allSystemDisplayDevices.Count == 0)
                {
                    return new PixelRect(Rect.Empty);
                }

                // new Rect() is a zero-size rect at the origin, not Rect.Empty, so the union
                // always takes in the origin as well.
                var virtualScreenBounds = new Rect();
                foreach (var displayDevice in _allSystemDisplayDevices)
                {
                    virtualScreenBounds.Union(displayDevice.Bounds.ToRect());
                }

                return new PixelRect(virtualScreenBounds);
            }
        }

        private void Refresh()
        {
            InitializeScreens(EnumerateTetConfigScreens());
        }

        private void SystemEventsOnDisplaySettingsChanged(object sender, EventArgs eventArgs)
        {
            // Refresh runs off the system-events thread; the event is therefore raised on a
            // thread-pool thread, and handlers that touch the UI must marshal back themselves.
            Task.Run(() =>
                {
                    Refresh();
                    DisplaySettingsChanged?.Invoke(this, eventArgs);
                });
        }
        #endregion helpers
    }
}
