/*
 * Maps a reported model name to the eye tracker model to display, and supplies a default model for
 * names that match nothing.
 */
using System;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    public static class EyeTrackerSpecification
    {
        public static EyeTrackerModel? EyeTrackerModelToDisplayForModelName(string modelName)
        {
            // The name sets are checked in a fixed order and the first set that contains the name
            // wins, so a name listed in two sets gets the earlier model. The method returns null
            // when no set contains it.
            if (EyeTrackerStaticSpecificationsProvider.G6SmallModelNames.Contains(modelName))
                return EyeTrackerModel.G6Small;

            if (EyeTrackerStaticSpecificationsProvider.G6LargeModelNames.Contains(modelName))
                return EyeTrackerModel.G6Large;

            if (EyeTrackerStaticSpecificationsProvider.H5ModelNames.Contains(modelName))
                return EyeTrackerModel.H5;

            if (EyeTrackerStaticSpecificationsProvider.EyeMobilePlusModelNames.Contains(modelName))
                return EyeTrackerModel.EyeMobilePlus;

            if (EyeTrackerStaticSpecificationsProvider.PCEyePlusModelNames.Contains(modelName))
                return EyeTrackerModel.PCEyePlus;

            if (EyeTrackerStaticSpecificationsProvider.PCEyeGoModelNames.Contains(modelName))
                return EyeTrackerModel.PCEyeGo;

            return null;
        }

        /// <summary>
        /// Picks the model by layout alone: true gives G6Small, false gives G6Large.
        /// </summary>
        public static EyeTrackerModel EyeTrackerModelToDisplayFallback(bool togglesOnSides)
        {
            if (togglesOnSides)
                return EyeTrackerModel.G6Small;
            else
                return EyeTrackerModel.G6Large;
        }
    }
}
