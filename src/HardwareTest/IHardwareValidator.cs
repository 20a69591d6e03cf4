/*
 * Checks the connected tracker's hardware; ValidationFailText describes a failure.
 */
namespace Tobii.EyeX.Configuration.HardwareTest
{
    using Common.EyeTrackerConnection;

    public interface IHardwareValidator
    {
        bool Validate(EyeTrackerUrl connectedEyeTrackerUri);
        string ValidationFailText { get; }
    }
}
