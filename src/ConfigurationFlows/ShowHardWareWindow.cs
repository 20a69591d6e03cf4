/*
 * Shows the hardware test result window maximised and lets a caller queue an action to run shortly
 * after it appears. Set must be called before Show, because Show uses the window that Set creates.
 */
using System;
using System.Threading.Tasks;
using Tobii.EyeX.Configuration.ConfigurationFlows;
using Tobii.EyeX.Configuration.HardwareTest;

namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
    public class ShowHardWareWindow : IShowWindow, IThen
    {
        private HardwareTestResultWindow _window;

        public void Set(object dataContext)
        {
            // Each call builds a new window; a window made by an earlier call is no longer
            // referenced here.
            _window = new HardwareTestResultWindow
            {
                WindowState = System.Windows.WindowState.Maximized,
                DataContext = dataContext
            };
        }

        public IThen Show()
        {
            _window.Show();
            // Returns itself so a caller can chain Then after Show.
            return this;
        }

        public void Then(Action action)
        {
            // Schedule a continuation task that runs the action after a 250 ms delay.
            Task.Delay(250).ContinueWith(
                t =>
                {
                    // A null action is allowed and does nothing. Then returns at once without
                    // waiting for the delay.
                    action?.Invoke();
                });
        }
    }
}
