/*
 * Shows a maximized result window bound to a given data context, then runs a follow-up action. Set
 * must run before Show.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Tobii.EyeX.Configuration.ConfigurationFlows;

namespace Tobii.EyeX.Configuration.HardwareTest
{
    public class ShowHardWareWindow : IShowWindow, IThen
    {
        private HardwareTestResultWindow _window;
        
        public void Set(Object dataContext)
        {
            _window = new HardwareTestResultWindow
            {
                WindowState = WindowState.Maximized,
                DataContext = dataContext
            };
        }

        public IThen Show()
        {
            _window.Show();

            return this;
        }
        
        public void Then(Action action)
        {
            // After a 250 ms delay, the action runs as a thread-pool continuation rather than on
            // the UI thread. A null action is ignored.
            Task.Delay(250).ContinueWith(t => action?.Invoke());
        }
    }
}
