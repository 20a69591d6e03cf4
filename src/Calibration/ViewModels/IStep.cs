/*
 * A step that can be activated and that raises the Activated event.
 */
namespace Tobii.EyeX.Configuration.Calibration.ViewModels
{
    using System;

    public interface IStep
    {
        event EventHandler Activated;

        void Activate();
    }
}
