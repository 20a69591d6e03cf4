/*
 * Registers the application's services, view models and configuration flows in the Windsor
 * container, then initializes the native eye-tracker library and the static window presenter. The
 * Host is created here and registered as a fixed instance, and its context is registered as
 * IContext, so every resolved component that asks for either shares that one connection. Configure
 * has to finish before anything is resolved, because App resolves Host, MainModel and
 * IStatisticsRecorder only after it returns. Disposing the Context disables and disposes that
 * Host.
 */
using Tobii.EyeX.Configuration.Common.Timers;

namespace Tobii.EyeX.Configuration
{
    using System;
    using Calibration;
    using Calibration.PopCalibration;
    using Calibration.ViewModels;
    using Castle.MicroKernel.Registration;
    using Castle.Windsor;
    using Common;
    using Common.EyeTrackerConnection;
    using Common.Presentation;
    using Common.Statistics;
    using ConfigurationFlows;
    using DisplayHandling;
    using EyePositioning;
    using HardwareTest;
    using InteractionEngine;
    using MonitorMapping;
    using MonitorMapping.ViewModels;
    using StreamEngine;
    using TetConfig;
    using Tobii.EyeX.Common;
    using Tobii.EyeX.Common.Timing;
    using Interaction;
    using Tobii.StreamEngine;
    using Tobii.Common.Logging;
    using Tobii.Interaction.Model;

    public sealed class Context : DisposableBase
    {
        /// <summary>
        /// Held in a field so the struct and its OnLog delegate stay reachable for the Context's
        /// lifetime, which matters if the native side keeps the callback after Init returns.
        /// </summary>
        private tobii_custom_log_t _customLog;
        private IConfigurationFlowFactory _configurationFlowFactory;
        private Host _host;

        /// <summary>
        /// Registrations without an explicit lifestyle use Windsor's default, which is singleton,
        /// so those components are also shared rather than created per resolve.
        /// </summary>
        public void Configure(WindsorContainer windsorContainer)
        {
            windsorContainer.Register(Component.For<IStatisticsRecorder>().ImplementedBy<StatisticRecorder>().LifestyleSingleton());
            windsorContainer.Register(Component.For<IInvoker>().ImplementedBy<ApplicationDispatcherInvoker>().LifestyleSingleton());
            windsorContainer.Register(Component.For<ITetConfigNativeMethods>().ImplementedBy<NativeMethods>().LifestyleSingleton());
            windsorContainer.Register(Component.For<IEyeTrackerSpecificationsProvider>().ImplementedBy<EyeTrackerStaticSpecificationsProvider>().LifestyleSingleton());
            windsorContainer.Register(Component.For<IEyeTrackerDataLoader>().ImplementedBy<EyeTrackerDataLoader>().LifestyleSingleton());
            windsorContainer.Register(Component.For<IVirtualScreen>().ImplementedBy<VirtualScreen>().LifestyleSingleton());
            windsorContainer.Register(Component.For<ILicenseKeyProvider>().ImplementedBy<ConfigurationLicenseKeyProvider>().LifestyleSingleton());
            windsorContainer.Register(Component.For<IConnectedEyeTrackerFactory>().ImplementedBy<ConnectedEyeTrackerFactory>().LifestyleSingleton());
            windsorContainer.Register(Component.For<ITimerFactory>().ImplementedBy<TimerFactory>().LifestyleSingleton());
            windsorContainer.Register(Component.For<IWindowPresenter>().ImplementedBy<DefWindowPresenter>().LifestyleSingleton());
            windsorContainer.Register(Component.For<ITimestamper>().ImplementedBy<Timestamper>());

            _host = new Host();
            // Registering the existing instance means the container hands out this Host rather
            // than constructing a new one.
            windsorContainer.Register(Component.For<Host>().Instance(_host).LifestyleSingleton());
            // MainModel receives this context, so its connection attempt goes through the same
            // Host that App enables and Context disposes.
            windsorContainer.Register(Component.For<IContext>().Instance(_host.Context).LifestyleSingleton());

            windsorContainer.Register(Component.For<IFlowConfigurationResolver>().ImplementedBy<FlowConfigurationResolver>().LifestyleSingleton());
            windsorContainer.Register(Component.For<IInteractionStateProvider>().ImplementedBy<InteractionStateProvider>().LifestyleSingleton());
            windsorContainer.Register(Component.For<IEyeTrackingConfigurationStatusObserver>().ImplementedBy<EyeTrackingConfigurationStatusObserver>().LifestyleSingleton());
            windsorContainer.Register(Component.For<INewProfileViewOpenNotifier>().ImplementedBy<NewProfileViewOpenNotifier>().LifestyleSingleton());
            windsorContainer.Register(Component.For<IValidateConfigurationNotifier>().ImplementedBy<ValidateConfigurationNotifier>().LifestyleSingleton());

            windsorContainer.Register(Component.For<CalibrationAssessor>());
            windsorContainer.Register(Component.For<ICalibrationDataStorage>().ImplementedBy<CalibrationDataStorage>().LifestyleSingleton());
            windsorContainer.Register(Component.For<CalibrationViewModel>());

            windsorContainer.Register(Component.For<CreateNewProfileFlow>());
            windsorContainer.Register(Component.For<CalibrationProcessViewModel>());
            windsorContainer.Register(Component.For<CalibrationProcessFailedResultViewModel>());
            windsorContainer.Register(Component.For<NewProfileViewModel>());
            windsorContainer.Register(Component.For<CalibrationFlow>());
            windsorContainer.Register(Component.For<ResolveConfigurationFlow>());

            windsorContainer.Register(Component.For<IEyesPositioningParametersCalculator>().ImplementedBy<EyesPositioningParametersCalculator>());
            windsorContainer.Register(Component.For<EyesPositioningViewModel>());
            windsorContainer.Register(Component.For<EyePositioningFlow>());

            windsorContainer.Register(Component.For<IMonitorHardwareInfo>().ImplementedBy<MonitorHardwareInfo>().LifestyleSingleton());
            windsorContainer.Register(Component.For<IGazeDataValidator>().ImplementedBy<GazeDataValidator>().LifestyleSingleton());
            // Callers that resolve IHardwareValidator always receive this monitor validator, since
            // it is the only implementation registered.
            windsorContainer.Register(Component.For<IHardwareValidator>().ImplementedBy<HawkMonitorValidator>().LifestyleSingleton());
            windsorContainer.Register(Component.For<ConfigurationFlows.IShowWindow>().ImplementedBy<ConfigurationFlows.ShowHardWareWindow>().LifestyleSingleton());
            windsorContainer.Register(Component.For<HardwareTestFlow>().LifestyleSingleton());

            windsorContainer.Register(Component.For<IDisplaySetupStorage>().ImplementedBy<DisplaySetupStorage>().LifestyleSingleton());
            windsorContainer.Register(Component.For<IMovingLinesScreenPlaneSetupFactory>().ImplementedBy<MovingLinesScreenPlaneSetupFactory>().LifestyleSingleton());
            windsorContainer.Register(Component.For<DisplayHandling.IMappingModel>().ImplementedBy<MonitorMappingModel>().LifestyleSingleton());
            windsorContainer.Register(Component.For<ScreenPlaneSetupViewModel>());
            windsorContainer.Register(Component.For<MonitorMappingViewModel>());

            windsorContainer.Register(Component.For<SetupDisplayFlow>().LifestyleSingleton());
            // The factory receives the container itself and is then registered as a fixed
            // instance, so every consumer of IConfigurationFlowFactory gets this object.
            _configurationFlowFactory = new ConfigurationFlowFactory(windsorContainer);
            windsorContainer.Register(Component.For<IConfigurationFlowFactory>().Instance(_configurationFlowFactory).LifestyleSingleton());

            // Registered as a singleton so that the instance App resolves and subscribes to is the
            // one whose Close event ends the application.
            windsorContainer.Register(Component.For<MainModel>().LifestyleSingleton());

            // Runs after all registrations, so native log lines emitted from here on are routed
            // through OnLog.
            InitStreamLib();
            // Must follow the IWindowPresenter registration above, because it resolves that
            // component and installs it in the static WindowPresenter.
            InitWindowPresenter(windsorContainer);
        }

        private void InitStreamLib()
        {
            _customLog = new tobii_custom_log_t { log_func = OnLog };
            EyeTrackerFactory.Init(_customLog);
        }

        private void InitWindowPresenter(WindsorContainer windsorContainer)
        {
            WindowPresenter.Initialize(windsorContainer.Resolve<IWindowPresenter>());
        }

        /// <summary>
        /// Only the managed path does work, and exceptions from disconnecting or disposing the Host
        /// are swallowed so leaving the using block in App cannot throw.
        /// </summary>
        protected override void Dispose(bool disposeManaged)
        {
            if (disposeManaged)
            {
                if (_host != null)
                {
                    try
                    {
                        // The connection is disabled before the Host is disposed, reversing the
                        // EnableConnection call App made after Configure.
                        _host.DisableConnection();
                        _host.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Forwards each native log message at debug level with its native level in brackets, for
        /// example "Stream Engine native: [level] text".
        /// </summary>
        private void OnLog(IntPtr logcontext, tobii_log_level_t level, string text)
        {
            this.LogDebug("Stream Engine native: [" + level + "] " + text);
        }
    }
}
