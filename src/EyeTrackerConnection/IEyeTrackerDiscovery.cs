/*
 * Declares a disposable discovery service exposing detected eye trackers plus Reset and
 * DetectEyeTrackers operations.
 */
using System;
using System.Collections.Generic;

namespace Tobii.EyeX.Configuration.EyeTrackerConnection
{
    public interface IEyeTrackerDiscovery : IDisposable
    {
        IEnumerable<EyeTrackerData> DetectedEyeTrackers { get; }
        void Reset();
        void DetectEyeTrackers();
    }
}
