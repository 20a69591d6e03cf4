/*
 * The outcomes of mapping an eye tracker to a monitor, and the disposable model that runs the
 * mapping. StartMapping begins it, StopMapping or Close ends it, and Completed reports the
 * MappingResult.
 */
namespace Tobii.EyeX.Configuration.DisplayHandling
{
    using System;

    using Common;
    using Common.EyeTrackerConnection;

    public enum MappingResult
    {
        Success,
        Aborted,
        Error,
        FatalError
    }

    public interface IMappingModel : IDisposable
    {
        event EventHandler<GenericEventArgs<MappingResult>> Completed;

        void StartMapping(EyeTrackerUrl eyeTrackerUrl, string persistedMonitorInstanceId);
        void StopMapping();
        void Close();

    }
}
