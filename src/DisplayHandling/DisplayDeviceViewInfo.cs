namespace Tobii.EyeX.Configuration.DisplayHandling
{
    using System.Collections.Generic;
    using System.Windows;

    using Tobii.EyeX.Configuration.Common.DisplayHandling;

    /// <summary>
    /// Information of the normalized bounds of an IDisplayDevice where the normalization is with respect to the virtual screen bounds.
    /// </summary>
    public class DisplayDeviceViewInfo
    {
        /// <summary>
        /// Creates an instance of DisplayDeviceViewInfo
        /// </summary>
        public DisplayDeviceViewInfo(Rect normalizedBounds, AspectRatio aspectRatio, string presentationName, string displayDeviceInstanceId, IEnumerable<IScreen> monitors)
        {
            NormalizedBounds = normalizedBounds;
            AspectRatio = aspectRatio;
            PresentationName = presentationName;
            DisplayDeviceInstanceId = displayDeviceInstanceId;
            // Copies the sequence into a new list so later changes to the source do not show
            // through Monitors; a null sequence throws here.
            Monitors = new List<IScreen>(monitors);
        }

        /// <summary>
        /// Gets the normalized bounds of the monitor.
        /// </summary>
        public Rect NormalizedBounds { get; private set; }

        /// <summary>
        /// Gets the aspect ratio of the monitor.
        /// </summary>
        public AspectRatio AspectRatio { get; private set; }

        /// <summary>
        /// Gets the presentation name of the monitor. For example, the letter the monitor has been assigned in calibration wizard.
        /// </summary>
        public string PresentationName { get; private set; }

        /// <summary>
        /// Gets the display device identifier.
        /// </summary>
        public string DisplayDeviceInstanceId { get; private set; }

        /// <summary>
        /// Gets the monitors belonging to the display device.
        /// </summary>
        public IEnumerable<IScreen> Monitors { get; private set; }
        
        #region Equality Members

        /// <summary>
        /// Is the object equal to another instance
        /// </summary>
        /// <param name="other">The other instance</param>
        /// <returns>True if the objects are equal, false if not</returns>
        public bool Equals(DisplayDeviceViewInfo other)
        {
            // Identity is the display device instance id only; bounds, name and monitors are
            // ignored, so two snapshots of the same device with different layouts compare equal. A
            // null id on this instance throws here.
            return other != null && DisplayDeviceInstanceId.Equals(other.DisplayDeviceInstanceId);
        }

        /// <summary>
        /// Is the object equal to another instance
        /// </summary>
        /// <param name="obj">The other instance</param>
        /// <returns>True if the objects are equal, false if not</returns>
        public override bool Equals(object obj)
        {
            return Equals(obj as DisplayDeviceViewInfo);
        }

        /// <summary>
        /// Gets the hashcode of the object
        /// </summary>
        /// <returns>The hashcode</returns>
        public override int GetHashCode()
        {
            // Kept consistent with Equals, which also depends only on DisplayDeviceInstanceId.
            if (DisplayDeviceInstanceId == null)
            {
                return 0;
            }

            return DisplayDeviceInstanceId.GetHashCode();
        }

        #endregion Equality members
    }
}
