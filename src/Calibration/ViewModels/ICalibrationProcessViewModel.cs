/*
 * Defines the contract for a calibration step's view model, which raises events when stimuli
 * activate and calibration completes, and is set up with parameters and then paused, resumed or
 * stopped.
 */
using System;
using System.Windows;

namespace Tobii.EyeX.Configuration.Calibration.ViewModels
{
    internal interface ICalibrationProcessViewModel : IStep
    {
        #region Events

        event EventHandler StimuliActivated;
        event EventHandler<CalibrationProcessEventArgs> CalibrationCompleted;

        #endregion

        #region Methods

        void InitCalibrationProcess(CalibrationParameters calibrationParameters);

        void Resume();

        void Stop();

        void Pause();

        #endregion
    }
}
