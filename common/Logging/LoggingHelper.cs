namespace Tobii.EyeX.Configuration.Common.Logging
{
    using System;
    using System.Windows;
    using System.Windows.Threading;
    using Tobii.Common.Logging;

    /// <summary>
    /// Sets up the program's logging: unhandled exceptions are logged and handed to the handler
    /// given to <see cref="Init"/>.
    /// </summary>
    public static class LoggingHelper
    {
        private static Action<Exception> _unhandledExceptionHandler;

        /// <summary>
        /// Logs the unhandled exceptions of the application domain and hands them to the handler.
        /// </summary>
        public static void Init(Action<Exception> unhandledExceptionHandler)
        {
            _unhandledExceptionHandler = unhandledExceptionHandler;
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => OnUnhandledException(e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Does the same for the exceptions that the application's dispatcher does not handle.
        /// </summary>
        public static void AddWpfHandler(Application application)
        {
            application.DispatcherUnhandledException += OnDispatcherUnhandledException;
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            OnUnhandledException(e.Exception);
        }

        private static void OnUnhandledException(Exception exception)
        {
            typeof(LoggingHelper).LogError("Unhandled exception", exception);
            _unhandledExceptionHandler?.Invoke(exception);
        }
    }
}
