/*
 * Shows a window with a follow-up action: set a data context, call Show, then pass an action to
 * Then.
 */
namespace Tobii.EyeX.Configuration.HardwareTest
{
    using System;

    public interface IThen
    {
        void Then(Action action);
    }

    public interface IShowWindow : IThen
    {
        void Set(object dataContext);
        IThen Show();
    }

}
