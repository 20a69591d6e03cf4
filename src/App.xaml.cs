/*
 * Single-instance entry point for a WPF configuration tool that parses command-line arguments,
 * builds a Windsor container, registers every service through Context and then runs the WPF
 * application whose startup hands control to MainModel. The static fields carry state from Main
 * and RunApplication into OnStartup and the event handlers, so OnStartup depends on RunApplication
 * having already set _configuration and _mainViewModel and registered IStatisticsRecorder. The
 * process ends when MainModel raises Close, which calls Shutdown with the exit code the model set,
 * and the Exit handler then disposes the model and the container.
 */
namespace Tobii.EyeX.Configuration
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using Castle.Windsor;
    using Common;
    using Common.Logging;
    using Common.Statistics;
    using Tobii.Common.Logging;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Identifies this application to SingleInstanceGuard, so all launches that pass the same
        /// value compete for one registration.
        /// </summary>
        private const string AppInstanceGuid = "338F5CAB-5A0C-4511-85EB-B864B17C75A1";
        private static SingleInstanceGuard _singleInstanceGuard;
        private static ApplicationConfiguration _configuration;
        private static MainModel _mainViewModel;
        private static Context _context;
        private static string _productVersion;
        private static WindsorContainer _windsorContainer;
        /// <summary>
        /// Used as the logging source inside static methods, where there is no instance to call the
        /// logging extensions on.
        /// </summary>
        private static Type _self = typeof(App);

        /// <summary>
        /// WPF requires the UI thread to be a single-threaded apartment, so this custom Main must
        /// carry the attribute itself.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Created before the arguments are parsed, so it exists for every later step that
            // registers or resolves services.
            _windsorContainer = new WindsorContainer();
            try
            {
                _configuration = ApplicationConfiguration.CreateFromArgs(args);
            }
            catch (Exception)
            {
                // Bad arguments end the process with exit code 1 before any window, logging or
                // engine connection is created.
                Environment.ExitCode = 1;
                return;
            }

            RunApplication();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            HockeyAppHelper.Init("YOUR_HOCKEYAPP_APP_ID");
            LoggingHelper.AddWpfHandler(this);

            this.LogInfo("STARTUP StatisticsHelper.Init");
            // Resolves the singleton registered in Context.Configure, so the handlers below and
            // other consumers record to the same recorder.
            var statisticsRecorder = _windsorContainer.Resolve<IStatisticsRecorder>();
            StatisticsHelper.Init(statisticsRecorder, "TobiiEyeXConfiguration");
            this.LogInfo("STARTUP StatisticRecorder.Record");
            statisticsRecorder.Record("app.startup");

            //Log any unhandled exceptions for this app domain
            AppDomain.CurrentDomain.UnhandledException += delegate
            {
                // Fires for exceptions that escape any thread of the app domain, which the
                // dispatcher handler below does not cover.
                statisticsRecorder.Record("app.crashed");
            };
            //Log any unhandled exceptions for this app dispatcher
            DispatcherUnhandledException += delegate
            {
                // The handler does not set Handled, so WPF still treats the exception as unhandled
                // after it is recorded.
                statisticsRecorder.Record("app.crashed");
            };

            this.LogInfo("STARTUP MainViewModel.Run");
            // Runs before base.OnStartup, so the flow may already have started, or closed the
            // application, before startup finishes.
            _mainViewModel.Run(_configuration);

            base.OnStartup(e);
            this.LogInfo("STARTUP Done");
        }

        private static void InitializeInternalLogging()
        {
            try
            {
                // Registers HandleUnhandledException as the callback the logging layer invokes,
                // and any failure here is swallowed so the application still starts without
                // internal logging.
                LoggingHelper.Init(HandleUnhandledException);
                _self.LogInfo("******************************* Starting Tobii Configuration **************************************");
                _self.LogInfo("FlowType: " + _configuration.FlowType);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only shows a message box and does not end the process or change the exit code.
        /// </summary>
        private static void HandleUnhandledException(Exception e)
        {
            if (e != null)
            {
                MessageBox.Show("Tobii EyeX Configuration Application Unhandled exception:  \n" + e.Message);
            }
            else
            {
                MessageBox.Show("Tobii EyeX Configuration Application Unhandled exception with no exception information");
            }
        }

        private static void RunApplication()
        {
            // Disposing the guard when the using block exits releases this instance's registration
            // once the application has stopped running.
            using (_singleInstanceGuard = new SingleInstanceGuard(AppInstanceGuid))
            {
                // When another instance already holds the registration this returns false, and the
                // method falls through and returns without starting WPF.
                if (_singleInstanceGuard.TryRegisterNewInstance())
                {
                    // Makes threads created later use the UI culture for formatting as well as for
                    // resource lookup.
                    CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentUICulture;
                    CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                    InitializeInternalLogging();
                    GetProductVersion();

                    _self.LogInfo("Start Tobii Configuration Application version " + _productVersion);
                    using (_context = new Context())
                    {
                        _context.Configure(_windsorContainer);
                        // Resolves the same Host instance that Configure registered, so the
                        // connection enabled here is the one Context.Dispose later disables.
                        _windsorContainer.Resolve<Interaction.Host>().EnableConnection();

                        try
                        {
                            _mainViewModel = _windsorContainer.Resolve<MainModel>();
                            // CloseApplication in MainModel sets Environment.ExitCode before
                            // raising Close, so this handler passes on the flow's result code.
                            _mainViewModel.Close += (sender, e) => { Current?.Shutdown(Environment.ExitCode); };
                        }
                        catch (Exception exception)
                        {
                            _self.LogError("Configuration application failed creating main view model" + exception);
                            // This path returns before any App is created, so the process ends
                            // with the error code and without a window.
                            Environment.ExitCode = (int) ConfigurationResult.UnexpectedError;

                            DisposeLogging();
                            return;
                        }

                        // With explicit shutdown, closing windows does not end the application;
                        // only the Close handler's Shutdown call does.
                        var app = new App() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                        app.Exit += (sender, args) =>
                        {
                            // Disposes the model, and through it the running flow, before the
                            // container that created them.
                            _mainViewModel.Dispose();
                            DisposeLogging();
                            _windsorContainer.Dispose();
                        };

                        _singleInstanceGuard.ExistingInstanceWasSignaledFromAnotherProcess += (s, e) =>
                        {
                            // Marshals onto the UI thread, because windows may only be touched
                            // from their dispatcher's thread.
                            app.Dispatcher.BeginInvoke((Action) (() =>
                            {
                                _self.LogInfo("Tobii Configuration instance already active. Switch to existing instance.");
                                Current?.MainWindow?.Activate();
                            }));
                        };

                        app.InitializeComponent();
                        app.Run();
                    }
                }
            }
        }

        private static void DisposeLogging()
        {
            // This does nothing today, but is to just have a clean method to see that we dispose everything
        }

        private static void GetProductVersion()
        {
            try
            {
                var fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                _productVersion = string.Format(CultureInfo.CurrentCulture,
                    "{0}.{1}.{2}", fileVersion.FileMajorPart, fileVersion.FileMinorPart, fileVersion.FileBuildPart);
            }
            catch (Exception)
            {
                // A version that cannot be read only changes the startup log line and does not
                // stop the application.
                _productVersion = "N/A";
            }
        }
    }
}
