/*
 * Converts between the mathematics library's Rectangle, WPF Rect and PixelRect, copying position
 * and size unchanged.
 */
using System.Windows;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.Common.DisplayHandling;

namespace Tobii.EyeX.Configuration.Extensions
{
    public static class RectExtensions
    {
        public static PixelRect ToPixelRect(this Rectangle rect)
        {
            return new PixelRect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        /// <summary>
        /// Lacks the this modifier, so it must be called as RectExtensions.ToPixelRect(rect) rather
        /// than as an extension method.
        /// </summary>
        public static PixelRect ToPixelRect(Rect rect)
        {
            return new PixelRect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        public static Rect ToRect(this Rectangle rectangle)
        {
            return new Rect(new Point(rectangle.X, rectangle.Y), new System.Windows.Size(rectangle.Width, rectangle.Height));
        }
    }
}
