/*
 * A disposable flow: Run starts it against one eye tracker, and Done reports its result.
 */
namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
    using System;

    using Common;
    using Common.EyeTrackerConnection;

    public interface IConfigurationFlow : IDisposable
    {
        event EventHandler<ConfigurationResultEventArgs> Done;
        FlowType Type { get; }

        void Run(EyeTrackerUrl eyeTrackerUri);
    }
}
