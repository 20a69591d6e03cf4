/*
 * Stands in for a real firmware upgrade. RunFirmwareUpgrade ignores its package, tracker URI and
 * timeout. It raises FirmwareUpgradeStarted and then FirmwareUpgradeCompleted at once, on the
 * calling thread.
 */
using System;

namespace Tobii.EyeX.Configuration.FirmwareUpgrade
{
    public class DummyFirmwareUpgrade : IFirmwareUpgrade
    {
        public event EventHandler FirmwareUpgradeStarted;
        public event EventHandler<FirmwareUpgradeEventArgs> FirmwareUpgradeCompleted;

        public void RunFirmwareUpgrade(string packageFile, Uri eyeTrackerUri, TimeSpan timeout)
        {
            OnFirmwareUpgradeStarted();
            // Completed handlers receive null event args, so a handler must check for null before
            // reading ResultType.
            OnFirmwareUpgradeCompleted(null);
        }

        protected virtual void OnFirmwareUpgradeCompleted(FirmwareUpgradeEventArgs e)
        {
            EventHandler<FirmwareUpgradeEventArgs> handler = FirmwareUpgradeCompleted;
            if (handler != null) handler(this, e);
        }

        protected virtual void OnFirmwareUpgradeStarted()
        {
            EventHandler handler = FirmwareUpgradeStarted;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
