/*
 * Builds configuration flows by resolving them from a Castle Windsor container and then setting
 * the per-run options each flow reads, so callers get an IConfigurationFlow ready to run.
 */
namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
	using Castle.Windsor;

	public class ConfigurationFlowFactory : IConfigurationFlowFactory
	{
		private readonly IWindsorContainer _container;

		public ConfigurationFlowFactory(IWindsorContainer container)
		{
			_container = container;
		}

		public IConfigurationFlow CreateSetupDisplayConfigurationFlow(bool isWithinResolveFlow = false)
		{
			var setupDisplayFlow = _container.Resolve<SetupDisplayFlow>();
			setupDisplayFlow.IsWithinResolveFlow = isWithinResolveFlow;

			return setupDisplayFlow;
		}

		public IConfigurationFlow CreateNewProfileFlow()
		{
			return _container.Resolve<CreateNewProfileFlow>();
		}

		public IConfigurationFlow CreateEyePositionFlow()
		{
			return _container.Resolve<EyePositioningFlow>();
		}

		public IConfigurationFlow CreateCalibrationFlow(CalibrationType calibrationType)
		{
			var calibrationFlow = _container.Resolve<CalibrationFlow>();
			// Set after resolving and before the caller runs the flow, because CalibrationFlow
			// reads CalibrationType in Run.
			calibrationFlow.CalibrationType = calibrationType;
			return calibrationFlow;
		}

		public IConfigurationFlow CreateResolveConfigurationFlow()
		{
			return _container.Resolve<ResolveConfigurationFlow>();
		}
		public IConfigurationFlow CreateHardwareTestFlow(int requiredSamples, int sampleTimeSeconds, int timeoutSeconds, bool performMonitorValidation)
		{
			var flow = _container.Resolve<HardwareTestFlow>();
			flow.ShouldPerformMonitorValidation = performMonitorValidation;

			// A value of zero or less keeps the default that HardwareTestFlow sets in its
			// constructor: 60 samples, 3 seconds of sampling and a 7 second timeout.
			if (requiredSamples > 0)
			{
				flow.RequiredSamples = requiredSamples;
			}

			if (sampleTimeSeconds > 0)
			{
				flow.SampleTimeSeconds = sampleTimeSeconds;
			}

			if (timeoutSeconds > 0)
			{
				flow.TimeoutSeconds = timeoutSeconds;
			}

			return flow;
		}
	}
}
