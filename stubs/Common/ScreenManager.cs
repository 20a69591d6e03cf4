// Stand-in for the device maker's shared helper library, which cannot be had: its screen helper.
namespace Tobii.EyeX.Common
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Converts between device pixels and device-independent units of the screen a window is on.
    /// </summary>
    public static class ScreenManager
    {
        /// <summary>
        /// The point in device-independent units; without a window (or before it is shown) pixels and units
        /// are taken as equal (96 DPI).
        /// </summary>
        public static Point PixelsToDiu(Visual visual, Point pixels)
        {
            var source = visual == null ? null : PresentationSource.FromVisual(visual);
            if (source == null || source.CompositionTarget == null)
            {
                return pixels;
            }

            return source.CompositionTarget.TransformFromDevice.Transform(pixels);
        }
    }
}
