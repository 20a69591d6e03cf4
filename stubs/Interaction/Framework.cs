// Stand-in for the device maker's interaction engine client, which cannot be had.
namespace Tobii.Interaction.Framework
{
    /// <summary>
    /// The engine's verdict on the eye tracking setup; Undefined when the state is absent.
    /// </summary>
    public enum EyeTrackingConfigurationStatus
    {
        Undefined,
        Stable,
        StartingUp,
        NotCalibrated,
        InvalidMonitorConfiguration,
        UnspecifiedError
    }

    /// <summary>
    /// The eyes a profile is calibrated for; None when the state is absent.
    /// </summary>
    public enum TrackedEyes
    {
        None,
        Both,
        LeftOnly,
        RightOnly,
        Measurer
    }

    /// <summary>
    /// The outcome of an engine request.
    /// </summary>
    public enum ResultCode
    {
        Ok,
        NotConnected,
        InvalidParameter,
        NotFound,
        AlreadyExists
    }

    /// <summary>
    /// The completion callback of an engine request.
    /// </summary>
    public delegate void AsyncDataHandler(IAsyncData data);

    /// <summary>
    /// What an engine request hands its completion callback.
    /// </summary>
    public interface IAsyncData
    {
        bool TryGetResultCode(out ResultCode resultCode);
    }

    /// <summary>
    /// The completion data of a request: always carries its result code.
    /// </summary>
    internal sealed class AsyncData : IAsyncData
    {
        private readonly ResultCode _resultCode;

        public AsyncData(ResultCode resultCode)
        {
            _resultCode = resultCode;
        }

        public bool TryGetResultCode(out ResultCode resultCode)
        {
            resultCode = _resultCode;
            return true;
        }
    }
}
