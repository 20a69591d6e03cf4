/*
 * Declares a firmware upgrade contract taking a package file path, target eye tracker URI and
 * timeout, reporting start and completion through events, plus an enum of result kinds.
 */
using System;

namespace Tobii.EyeX.Configuration.FirmwareUpgrade
{
    public interface IFirmwareUpgrade
    {
        event EventHandler FirmwareUpgradeStarted;
        event EventHandler<FirmwareUpgradeEventArgs> FirmwareUpgradeCompleted;

        void RunFirmwareUpgrade(string packageFile, Uri eyeTrackerUri, TimeSpan timeout);
    }

    public enum FirmwareUpgradeResultType
    {
        Unknown,
        Success,
        Error,
        ConnectionError,
        PackageError,
        StartError,
        OldFirmware
    }
}
