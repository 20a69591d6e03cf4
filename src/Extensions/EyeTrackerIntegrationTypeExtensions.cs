/*
 * Classifies eye tracker integration types: only Peripheral counts as peripheral, ClipOn and both
 * OEM dock values count as built-in, and only BuiltInOemDock counts as the built-in base.
 */
using Tobii.EyeX.Config;

namespace Tobii.EyeX.Configuration.Extensions
{
    public static class EyeTrackerIntegrationTypeExtensions
    {
        public static bool IsPeripheral(this EyeTrackerIntegrationType value)
        {
            return value == EyeTrackerIntegrationType.Peripheral;
        }

        public static bool IsBuiltIn(this EyeTrackerIntegrationType value)
        {
            // BuiltInOemDockUnknown counts as built-in here but not as the built-in base below.
            return value == EyeTrackerIntegrationType.ClipOn ||
                value == EyeTrackerIntegrationType.BuiltInOemDock ||
                value == EyeTrackerIntegrationType.BuiltInOemDockUnknown;
        }

        public static bool IsBuiltInBase(this EyeTrackerIntegrationType value)
        {
            return value == EyeTrackerIntegrationType.BuiltInOemDock;
        }
    }
}
