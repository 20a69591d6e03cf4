/*
 * Contract for a disposable configuration flow that also carries a calibration data store, eye
 * tracker URI, profile name and eye, screen and calibration-area bounds, and a target stimulus
 * size.
 */
using System;
using System.Windows;
using Tobii.EyeX.Configuration.ConfigurationFlows;

namespace Tobii.EyeX.Configuration.Calibration
{
    public interface ICalibrationFlow : IConfigurationFlow, IDisposable
    {
        ICalibrationDataStorage CalibrationDataStorage { get; set; }
        Uri EyeTrackerUrl { get; set; }
        string ProfileFullName { get; set; }
        string ProfileTrackedEye { get; set; }
        Rect ScreenBounds { get; set; }
        Rect CalibrationAreaBounds { get; set; }
        double TargetStimuliSize { get; set; }
    }
}
