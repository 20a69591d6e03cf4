/*
 * Runs one eye-tracker calibration and reports how it ended through Done as a ConfigurationResult.
 * Run subscribes to the view model's Completed event, then resolves the calibration configuration
 * for CalibrationType. It checks that configuration against the requested tracker, initialises the
 * view model and shows the calibration window through the invoker. When calibration completes, the
 * result is mapped to a ConfigurationResult. On success the calibration data is stored under the
 * configured profile, and a guest calibration creates that profile first. CalibrationType must be
 * set before Run, as the factory does.
 */
namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
	using System;
	using System.Linq;

	using Tobii.EyeX.Common;
	using Tobii.EyeX.Common.Extensions;
	using Tobii.EyeX.Configuration.Calibration;
	using Tobii.EyeX.Configuration.Calibration.ViewModels;
	using Tobii.EyeX.Configuration.Calibration.Views;
	using Tobii.EyeX.Configuration.Common;
	using Tobii.EyeX.Configuration.Common.DisplayHandling;
	using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
	using Tobii.EyeX.Configuration.Common.Presentation;
	using Tobii.EyeX.Configuration.InteractionEngine;

	public class CalibrationFlow : DisposableBase, IConfigurationFlow
	{
		#region Event Handling
		public event EventHandler<ConfigurationResultEventArgs> Done;
		#endregion

		#region Private fields
		private readonly IInvoker _invoker;
		private readonly IFlowConfigurationResolver _configurationResolver;
		private readonly ICalibrationDataStorage _calibrationDataStorage;
		private readonly CalibrationViewModel _calibrationViewModel;

		/// <summary>
		/// Set by InitAndStartCalibration and read later by ApplyCalibrationProfile, so storing
		/// uses the same tracker URL and profile name that the calibration started with.
		/// </summary>
		private CalibrationFlowConfiguration _calibrationFlowConfiguration;
		#endregion

		public CalibrationFlow(IInvoker invoker, IFlowConfigurationResolver configurationResolver, ICalibrationDataStorage calibrationDataStorage, CalibrationViewModel calibrationViewModel)
		{
			_invoker = invoker;
			_configurationResolver = configurationResolver;
			_calibrationDataStorage = calibrationDataStorage;
			_calibrationViewModel = calibrationViewModel;
		}

		public FlowType Type => FlowType.Calibrate;

		public CalibrationType CalibrationType { get; set; }

		public void Run(EyeTrackerUrl eyeTrackerUri)
		{
			// Subscribing before the window is shown lets this run's Completed reach
			// HandleCalibrationCompleted; Dispose removes the handler.
			_calibrationViewModel.Completed += CalibrationViewModelOnCompleted;
			InitAndStartCalibration(eyeTrackerUri);
		}

		protected override void Dispose(bool disposeManaged)
		{
			if (_calibrationViewModel != null)
			{
				_calibrationViewModel.Completed -= CalibrationViewModelOnCompleted;
			}
		}

		private void InitAndStartCalibration(EyeTrackerUrl eyeTrackerUri)
		{
			try
			{
				_calibrationFlowConfiguration = _configurationResolver.GetCalibrationConfiguration(CalibrationType);
				
				if (_calibrationFlowConfiguration == null)
				{
					this.LogError("CalibrationFlow: Failed to start calibration as no valid initial configuration could be accessed from Interaction Engine");
					
					HandleDone(ConfigurationResult.Error);
					return;
				}

				// A null URL accepts whatever tracker the configuration names. A non-null URL must
				// equal it, or the flow ends with Error before any window appears.
				if (eyeTrackerUri != null && _calibrationFlowConfiguration.EyeTrackerUrl != eyeTrackerUri)
				{
					this.LogError("CalibrationFlow: Eye tracker url does not match the tracker url argument");

					HandleDone(ConfigurationResult.Error);
					return;
				}

				_calibrationViewModel.Init(_calibrationFlowConfiguration, CalibrationType);

				// The window is shown through the invoker, so Run returns before calibration
				// finishes and the outcome arrives only through Completed; closing the window
				// calls Cancel on the view model.
				_invoker.BeginInvoke(
					() =>
						{
							WindowPresenter.ShowWindowDialog<CalibrationWindow>(
								new PixelRect(_calibrationFlowConfiguration.ScreenBoundsPixels),
								_calibrationViewModel,
								() =>
									{
										_calibrationViewModel?.Cancel();
									});
						});
			}
			catch (Exception exception)
			{
				// An exception while resolving, checking or initialising ends the flow with Error;
				// this catch does not cover the posted lambda, which runs later.
				this.LogError("CalibrationFlow: Failed to start calibration with, " + exception);
				
				HandleDone(ConfigurationResult.Error);
			}
		}

		private void CalibrationViewModelOnCompleted(object sender, CalibrationResultEventArgs e)
		{
			HandleCalibrationCompleted(e);
		}

		private void HandleDone(ConfigurationResult result)
		{
			Done?.Invoke(this, new ConfigurationResultEventArgs(result));
		}

		private void ApplyCalibrationProfile(CalibrationData calibrationData)
		{
			try
			{
				if (calibrationData?.Calibration == null)
				{
					this.LogError(
						$"No calibration data to store for profile {_calibrationFlowConfiguration.ProfileName}");

					HandleDone(ConfigurationResult.Error);
					return;
				}

				// For a guest calibration, a profile name not yet in Profiles is created first. If
				// creation returns false, the flow ends with NotSaved and no data is written.
				// Other calibration types write straight to the named profile.
				var isGuestCalibration = CalibrationType == CalibrationType.GuestCalibration;
				var profileName = _calibrationFlowConfiguration.ProfileName;

				if (isGuestCalibration
					&& !_calibrationFlowConfiguration.Profiles.Contains(profileName)
					&& !_calibrationDataStorage.TryCreateNewProfile(profileName).Result)
				{
					this.LogDebug("Failed to set calibration data");

					HandleDone(ConfigurationResult.NotSaved);
					return;
				}

				// Result blocks this handler until storage finishes; a faulted task throws here
				// and lands in the catch, which gives NotSaved rather than Error.
				bool isSetCalibrationDataApplied =
					_calibrationDataStorage.TrySetCalibrationData(
						_calibrationFlowConfiguration.EyeTrackerUrl,
						profileName,
						calibrationData.NumberOfCalibrationPoints,
						calibrationData.Calibration).Result;

				if (isSetCalibrationDataApplied)
				{
					HandleDone(ConfigurationResult.Pass);
				}
				else
				{
					HandleDone(ConfigurationResult.NotSaved);
				}
			}
			catch (Exception exception)
			{
				this.LogDebug($"Failed to set calibration data. Possible changed tracking device:  {exception.Message}");

				HandleDone(ConfigurationResult.NotSaved);
			}
		}

		private void HandleCalibrationCompleted(CalibrationResultEventArgs e)
		{
			// Success stores the data and then reports Pass or NotSaved. ConnectionError gives
			// NoConnection, AllPointsFailed and CalibrationError give Error, and Aborted gives
			// Aborted. An unknown value throws back to whoever raised Completed.
			switch (e.Result)
			{
				case CalibrationResult.Success:
					ApplyCalibrationProfile(e.CalibrationData);
					break;
				case CalibrationResult.ConnectionError:
					HandleDone(ConfigurationResult.NoConnection);
					break;
				case CalibrationResult.AllPointsFailed:
				case CalibrationResult.CalibrationError:
					HandleDone(ConfigurationResult.Error);
					break;
				case CalibrationResult.Aborted:
					HandleDone(ConfigurationResult.Aborted);
					break;
				default:
					throw new ArgumentOutOfRangeException(e.Result.ToString());
			}
		}
	}
}
