namespace Tobii.EyeX.Configuration.Common
{
    using System;
    using System.Windows;

    /// <summary>
    /// Runs actions on the application's dispatcher, the thread that owns the windows.
    /// </summary>
    public class ApplicationDispatcherInvoker : IInvoker
    {
        /// <summary>Queues the action on the application's dispatcher and returns at once.</summary>
        public void BeginInvoke(Action action)
        {
            Application.Current.Dispatcher.BeginInvoke(action);
        }

        /// <summary>Runs the action on the application's dispatcher and returns when it has run.</summary>
        public void Invoke(Action action)
        {
            Application.Current.Dispatcher.Invoke(action);
        }
    }
}
