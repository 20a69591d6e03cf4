namespace Tobii.EyeX.Configuration.Common.Settings
{
    using System;

    /// <summary>
    /// Settings kept as states of the interaction engine, and whether the engine is connected.
    /// </summary>
    public interface IEngineStateStore
    {
        /// <summary>Whether the engine is connected, so its states can be read and written.</summary>
        bool Connected { get; }

        /// <summary>Raised with the new value of <see cref="Connected"/> when it changes.</summary>
        event EventHandler<GenericEventArgs<bool>> ServerConnectedChanged;

        /// <summary>The firmware package file chosen last.</summary>
        string FirmwareUpgradePackageFilePath { get; set; }

        /// <summary>The folder that eye images are collected into.</summary>
        string EyeCaptureOutputPath { get; set; }
    }
}
