/*
 * Answers display questions from two sources: Win32 enumeration of display devices and their
 * monitors, and the tracker configuration library for tracker placement and mapping storage. A
 * monitor is named by its instance id, the DeviceID of its monitor entry. FindDisplayDeviceName
 * turns that id into the display device name that EnumDisplaySettings and CreateDC need. Every
 * method that looks a monitor up that way throws ConfigurationException when no connected monitor
 * matches.
 */
namespace Tobii.EyeX.Configuration.TetConfig
{
    using System;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using Common;
    using Common.DisplayHandling;
    using Common.EyeTrackerConnection;
    using DisplayHandling;
    using Tobii.EyeX.Config;
    using Tobii.TetConfig;

    /// <summary>
    /// The system's display configuration: the display devices and monitors of Windows by
    /// P/Invoke, and what the eye tracker's configuration library knows of the monitors (which
    /// one holds the tracker, whether the integrated monitor is present).
    /// </summary>
    public class NativeMethods : ITetConfigNativeMethods
    {
        /// <summary>
        /// Win32 ENUM_CURRENT_SETTINGS: asks for the mode in use rather than a listed one.
        /// </summary>
        private const int EnumCurrentSettings = -1;
        /// <summary>
        /// GetDeviceCaps indexes HORZSIZE and VERTSIZE, the physical size in millimeters.
        /// </summary>
        private const int HorizontalSizeMillimeters = 4;
        private const int VerticalSizeMillimeters = 6;
        /// <summary>
        /// DISPLAY_DEVICE_ATTACHED_TO_DESKTOP bit of StateFlags.
        /// </summary>
        private const int DisplayDeviceAttachedToDesktop = 0x1;

        public PixelRect GetDisplayDeviceBounds(string monitorInstanceId)
        {
            var mode = CurrentMode(FindDisplayDeviceName(monitorInstanceId));
            // The position is the device's top-left corner on the virtual desktop, so a display
            // right of a 1920-wide primary has dmPositionX 1920.
            return new PixelRect(mode.dmPositionX, mode.dmPositionY, mode.dmPelsWidth, mode.dmPelsHeight);
        }

        public string GetDisplayDeviceName(int index)
        {
            // The index counts only the display devices attached to the desktop; an output that is
            // not would become a display device with no monitor.
            var device = NewDisplayDevice();
            for (uint i = 0; EnumDisplayDevices(null, i, ref device, 0); i++)
            {
                // index is post-decremented only on attached devices. Example: device 0 attached,
                // 1 not, 2 attached, index 1. Device 0 lowers index to 0, device 1 is skipped, and
                // device 2 matches. Running past the end gives null.
                if ((device.StateFlags & DisplayDeviceAttachedToDesktop) != 0 && index-- == 0)
                {
                    return device.DeviceName;
                }
            }

            return null;
        }

        public string GetMonitorDeviceName(string displayDeviceName, int index)
        {
            var device = NewDisplayDevice();
            // Given a display device name, the enumeration lists that device's monitors; an index
            // past the last gives null.
            return EnumDisplayDevices(displayDeviceName, (uint)index, ref device, 0) ? device.DeviceName : null;
        }

        public string GetMonitorByDeviceName(string monitorDeviceName)
        {
            // A monitor's device name is its display device's name with "\MonitorN" appended.
            var separator = monitorDeviceName.LastIndexOf('\\');
            // Example: "\\.\DISPLAY1\Monitor0" gives "\\.\DISPLAY1". With no backslash after the
            // first character, the whole name is searched.
            var displayDeviceName = separator > 0 ? monitorDeviceName.Substring(0, separator) : monitorDeviceName;
            var device = NewDisplayDevice();
            for (uint i = 0; EnumDisplayDevices(displayDeviceName, i, ref device, 0); i++)
            {
                if (device.DeviceName == monitorDeviceName)
                {
                    // Returns the DeviceID, the instance id the other methods take.
                    return device.DeviceID;
                }
            }

            // Also reached when the display device does not exist, since its enumeration then
            // yields nothing.
            throw new ConfigurationException("No monitor has the device name " + monitorDeviceName);
        }

        public bool MonitorIsRemovable(string monitorInstanceId)
        {
            // Only a monitor with the tracker built in cannot be taken away from it.
            return TetConfigLibrary.MonitorIsRemovable(monitorInstanceId);
        }

        public EyeX.Common.Mathematics.Size? TryGetMonitorSizeHint(string monitorInstanceId)
        {
            // Opens a context for that one display device. A failure gives null, while an
            // unconnected monitor has already thrown in FindDisplayDeviceName.
            var deviceContext = CreateDC("DISPLAY", FindDisplayDeviceName(monitorInstanceId), null, IntPtr.Zero);
            if (deviceContext == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                var width = GetDeviceCaps(deviceContext, HorizontalSizeMillimeters);
                var height = GetDeviceCaps(deviceContext, VerticalSizeMillimeters);
                // A size of zero or below in either direction counts as unknown and gives null.
                return width > 0 && height > 0 ? new EyeX.Common.Mathematics.Size(width, height) : (EyeX.Common.Mathematics.Size?)null;
            }
            finally
            {
                // Frees the context on both return paths.
                DeleteDC(deviceContext);
            }
        }

        public PixelSize GetNativeResolution(string monitorInstanceId)
        {
            // The native resolution is taken as the largest mode the display device offers.
            var displayDeviceName = FindDisplayDeviceName(monitorInstanceId);
            var mode = NewDevMode();
            var best = new PixelSize(0, 0);
            // Lists modes from index 0 until the call returns false, refilling one struct that
            // keeps its dmSize.
            for (var i = 0; EnumDisplaySettings(displayDeviceName, i, ref mode); i++)
            {
                // Pixel counts are compared as double so the product cannot overflow int. Example:
                // 1920x1080 (2,073,600) then 2560x1440 (3,686,400) gives 2560x1440. Equal areas
                // keep the earlier mode, and refresh rate plays no part.
                if ((double)mode.dmPelsWidth * mode.dmPelsHeight > best.Width * best.Height)
                {
                    best = new PixelSize(mode.dmPelsWidth, mode.dmPelsHeight);
                }
            }

            // A width still zero means no mode was listed.
            if (best.Width <= 0)
            {
                throw new ConfigurationException("No display mode is known for the monitor " + monitorInstanceId);
            }

            return best;
        }

        public string GetMonitorThatContainsTracker(EyeTrackerUrl eyeTrackerUri)
        {
            // A null URL is passed on as null.
            return TetConfigLibrary.GetMonitorThatContainsTracker(eyeTrackerUri?.ToString());
        }

        public bool IsHawkMonitorConnected()
        {
            return TetConfigLibrary.IsIntegratedMonitorConnected();
        }

        public void SetStandardMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, uint monitorResolutionWidth, uint monitorResolutionHeight, AspectRatio aspectRatio, double leftLineRelativePosition, double rightLineRelativePosition, Tobii.StreamEngine.Net.DisplayArea displayArea)
        {
            // Goes through StoreMapping, which throws ConfigurationException when the library
            // cannot store the mapping.
            StoreMapping(eyeTrackerUrl, monitorInstanceId);
        }

        public void SetStaticMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, uint monitorResolutionWidth, uint monitorResolutionHeight, AspectRatio aspectRatio, Tobii.StreamEngine.Net.DisplayArea displayArea)
        {
            StoreMapping(eyeTrackerUrl, monitorInstanceId);
        }

        public void SetAdvancedMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, MonitorOrientation orientation, AdvancedMappingParameters parameters, Tobii.StreamEngine.Net.DisplayArea displayArea)
        {
            StoreMapping(eyeTrackerUrl, monitorInstanceId);
        }

        /// <summary>
        /// The mappings of the other versions are kept by the configuration library's own service
        /// alone; the live program stores its display setup in the interaction engine instead.
        /// </summary>
        private static void StoreMapping(Uri eyeTrackerUrl, string monitorInstanceId)
        {
            // Only a false return from TryStoreMapping leads to the exception below.
            if (TetConfigLibrary.TryStoreMapping(eyeTrackerUrl?.ToString(), monitorInstanceId))
            {
                return;
            }

            throw new ConfigurationException(string.Format(CultureInfo.InvariantCulture, "The mapping of {0} to the monitor {1} cannot be stored: the configuration library's service is not installed", eyeTrackerUrl, monitorInstanceId));
        }

        private static string FindDisplayDeviceName(string monitorInstanceId)
        {
            var display = NewDisplayDevice();
            // Walks every display device, attached or not, and each of its monitors, returning the
            // first device with a monitor of that DeviceID.
            for (uint i = 0; EnumDisplayDevices(null, i, ref display, 0); i++)
            {
                var monitor = NewDisplayDevice();
                for (uint j = 0; EnumDisplayDevices(display.DeviceName, j, ref monitor, 0); j++)
                {
                    if (monitor.DeviceID == monitorInstanceId)
                    {
                        return display.DeviceName;
                    }
                }
            }

            throw new ConfigurationException(string.Format(CultureInfo.InvariantCulture, "The monitor {0} is not connected", monitorInstanceId));
        }

        private static DEVMODE CurrentMode(string displayDeviceName)
        {
            var mode = NewDevMode();
            // Turns a false return into ConfigurationException instead of handing back an unfilled
            // mode.
            if (!EnumDisplaySettings(displayDeviceName, EnumCurrentSettings, ref mode))
            {
                throw new ConfigurationException("The display device " + displayDeviceName + " has no current mode");
            }

            return mode;
        }

        private static DISPLAY_DEVICE NewDisplayDevice()
        {
            // Win32 reads cb to learn the structure size, so each DISPLAY_DEVICE is made here
            // before use.
            return new DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)) };
        }

        private static DEVMODE NewDevMode()
        {
            // Win32 reads dmSize in the same way; dmDriverExtra stays zero, as no driver data
            // follows.
            return new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
        }

        /// <summary>
        /// Unicode binds the W entry points, matching the UTF-16 ByValTStr strings of the structs.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateDC(string driver, string device, string output, IntPtr initData);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr deviceContext, int index);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr deviceContext);

        /// <summary>
        /// The layout must match Win32 DISPLAY_DEVICEW; the SizeConst values are its fixed
        /// character array lengths, and Marshal.SizeOf of this layout is what cb carries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string DeviceKey;
        }

        /// <summary>
        /// Mirrors DEVMODEW with the display branch of its unions, so dmPositionX/Y,
        /// dmDisplayOrientation and dmDisplayFixedOutput sit where printer fields would. Field
        /// order and sizes must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }
    }
}
