/*
 * Validates incoming gaze data over a timed run. StartValidation sets the sample count and the
 * times, HandleGazeData feeds in samples, and ValidationDone reports the outcome.
 */
namespace Tobii.EyeX.Configuration.HardwareTest
{
    using System;

    using StreamEngine;

    public interface IGazeDataValidator : IDisposable
    {
        event EventHandler<ValidationResultEventArgs> ValidationDone;
        void AbortValidation();
        void HandleGazeData(tobii_gaze_data_t gazeData);
        void StartValidation(int requiredSamples, int sampleTimeSeconds, int validationTimeoutSeconds);
    }
}
