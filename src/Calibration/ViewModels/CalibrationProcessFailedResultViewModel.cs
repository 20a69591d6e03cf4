/*
 * Relays the actions after a failed calibration as events: Activate raises Activated, Cancel
 * raises Canceled and TryAgain raises TriedAgain, the last two after logging. With no subscribers,
 * each call does nothing.
 */
namespace Tobii.EyeX.Configuration.Calibration.ViewModels
{
    using System;

    using Tobii.Common.Logging;
    using Tobii.EyeX.Configuration.Common;

    /// <summary>
    /// Exposes the actions available after a failed calibration
    /// </summary>
    public class CalibrationProcessFailedResultViewModel : PropertyChangedBase, IStep
    {
        public event EventHandler Activated;

        public event EventHandler Canceled;

        public void Activate()
        {
            this.Activated?.Invoke(this,EventArgs.Empty);
        }

        public event EventHandler TriedAgain;

        public void Cancel()
        {
            this.LogInfo("CalibrationProcessFailedResultViewModel: Cancel");
            this.Canceled?.Invoke(this, EventArgs.Empty);
        }

        public void TryAgain()
        {
            this.LogInfo("CalibrationProcessFailedResultViewModel: Try again");
            this.TriedAgain?.Invoke(this, EventArgs.Empty);
        }
    }
}
