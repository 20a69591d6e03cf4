/*
 * Holds the settings for one calibration run. Stimulus size, calibration type and calibration
 * points are fixed when the object is built. Tracker URL, tracked eyes, profile name and screen
 * bounds are read from the CalibrationFlowConfiguration on each access rather than copied.
 */
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.ConfigurationFlows;
using Tobii.EyeX.Configuration.InteractionEngine;
using Tobii.Interaction.Framework;

namespace Tobii.EyeX.Configuration.Calibration.ViewModels
{
    public class CalibrationParameters
    {
        private readonly CalibrationFlowConfiguration _calibrationFlowConfiguration;
        /// <summary>
        /// Stores the caller's array reference. GetCalibrationPoints hands out that same array, so
        /// a change made through any holder is seen by all of them.
        /// </summary>
        private readonly Vector2[] _calibrationPoints;
        
        public CalibrationParameters(CalibrationFlowConfiguration calibrationFlowConfiguration,
                                            double stimuliSize,
                                            CalibrationType calibrationType,
                                            Vector2[] calibrationPoints
                                            )
        {
            _calibrationFlowConfiguration = calibrationFlowConfiguration;
            _calibrationPoints = calibrationPoints;
            StimuliSize = stimuliSize;
            CalibrationType = calibrationType;
        }

        public EyeTrackerUrl TrackerUri { get { return _calibrationFlowConfiguration.EyeTrackerUrl; } }

        public double StimuliSize { get; private set; }

        public CalibrationType CalibrationType { get; private set; }

        public TrackedEyes TrackedEyes { get { return _calibrationFlowConfiguration.TrackedEyes; } }

        public string ProfileName { get { return _calibrationFlowConfiguration.ProfileName; } }

        public Rectangle ScreenBounds { get { return _calibrationFlowConfiguration.ScreenBoundsPixels; } }

        public Vector2[] GetCalibrationPoints()
        {
            return _calibrationPoints;
        }

    }
}
