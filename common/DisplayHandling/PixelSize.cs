namespace Tobii.EyeX.Configuration.Common.DisplayHandling
{
    /// <summary>
    /// A size in physical screen pixels, such as a monitor's native resolution.
    /// </summary>
    public struct PixelSize
    {
        public PixelSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }

        public double Height { get; }
    }
}
