/*
 * Creates a new calibration profile in two steps: a calibration run, then a window where the user
 * names the profile. Run resolves the NewProfile calibration configuration, initialises both view
 * models and shows the calibration window. A successful calibration keeps its data and opens the
 * naming window on the same screen bounds. Completing the naming window creates the profile,
 * stores the kept data and then reports Pass after a one-second delay; cancelling it reports
 * Aborted. Every outcome goes through HandleDone, which cleans up the naming view model before
 * raising Done.
 */
namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
	using System;
	using System.Threading.Tasks;

	using Tobii.Common.Logging;
	using Tobii.EyeX.Common;
	using Tobii.EyeX.Configuration.Calibration;
	using Tobii.EyeX.Configuration.Calibration.ViewModels;
	using Tobii.EyeX.Configuration.Calibration.Views;
	using Tobii.EyeX.Configuration.Common;
	using Tobii.EyeX.Configuration.Common.DisplayHandling;
	using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
	using Tobii.EyeX.Configuration.Common.Presentation;
	using Tobii.EyeX.Configuration.InteractionEngine;

	public class CreateNewProfileFlow : DisposableBase, IConfigurationFlow
	{
		/// <summary>
		/// Not readonly because Dispose unsubscribes, disposes and clears both view models, and the
		/// null-conditional calls elsewhere tolerate that.
		/// </summary>
		private NewProfileViewModel _newProfileViewModel;
		private CalibrationViewModel _calibrationViewModel;
		private readonly IFlowConfigurationResolver _configurationResolver;
		private readonly IInvoker _invoker;
		private readonly ICalibrationDataStorage _calibrationDataStorage;

		/// <summary>
		/// Carries the calibration result from the calibration window to the naming window; it is
		/// set only on a successful calibration and read in OnNewProfileCreated.
		/// </summary>
		private CalibrationData _calibrationData;
		private CalibrationFlowConfiguration _calibrationFlowConfiguration;
		/// <summary>
		/// Computed once in Run so that the naming window opens on the same screen area as the
		/// calibration window.
		/// </summary>
		private PixelRect _screenBoundsPixelRect;

		public CreateNewProfileFlow(
			IFlowConfigurationResolver configurationResolver,
			IInvoker invoker,
			ICalibrationDataStorage calibrationDataStorage,
			CalibrationViewModel calibrationViewModel,
			NewProfileViewModel newProfileViewModel)
		{
			_configurationResolver = configurationResolver;
			_invoker = invoker;
			_calibrationDataStorage = calibrationDataStorage;
			_calibrationViewModel = calibrationViewModel;
			_newProfileViewModel = newProfileViewModel;
			// All handlers are attached in the constructor rather than in Run, and they stay
			// attached until Dispose.
			_newProfileViewModel.Canceled += OnNewProfileCanceled;
			_newProfileViewModel.Completed += OnNewProfileCreated;
			_calibrationViewModel.Completed += CalibrationViewModelOnCompleted;
		}

		protected override void Dispose(bool isDisposingManagedResources)
		{
			if (!isDisposingManagedResources)
			{
				return;
			}

			if (_newProfileViewModel != null)
			{
				_newProfileViewModel.Canceled -= OnNewProfileCanceled;
				_newProfileViewModel.Completed -= OnNewProfileCreated;
				_newProfileViewModel.Dispose();
				_newProfileViewModel = null;
			}

			if (_calibrationViewModel != null)
			{
				_calibrationViewModel.Completed -= CalibrationViewModelOnCompleted;
				_calibrationViewModel.Dispose();
				_calibrationViewModel = null;
			}
		}

		public event EventHandler<ConfigurationResultEventArgs> Done;

		public FlowType Type => FlowType.CreateNewProfile;


		public void Run(EyeTrackerUrl eyeTrackerUri)
		{
			try
			{
				_calibrationFlowConfiguration = _configurationResolver.GetCalibrationConfiguration(CalibrationType.NewProfile);
				if (_calibrationFlowConfiguration == null)
				{
					this.LogError("CalibrationFlow: Failed to start calibration as no valid initial configuration could be accessed from Interaction Engine");

					HandleDone(ConfigurationResult.Error);
					return;
				}

				// A null URL accepts the configured tracker; a different non-null URL ends the
				// flow with Error.
				if (eyeTrackerUri != null && _calibrationFlowConfiguration.EyeTrackerUrl != eyeTrackerUri)
				{
					this.LogError("CalibrationFlow: Eye tracker url does not match the tracker url argument");

					HandleDone(ConfigurationResult.Error);
					return;
				}

				_calibrationViewModel.Init(_calibrationFlowConfiguration, CalibrationType.NewProfile);
				_newProfileViewModel.Init(_calibrationFlowConfiguration);
				_screenBoundsPixelRect = new PixelRect(_calibrationFlowConfiguration.ScreenBoundsPixels);

				_invoker.BeginInvoke(
					() =>
						{
							WindowPresenter.ShowWindowDialog<CalibrationWindow>(
								_screenBoundsPixelRect,
								_calibrationViewModel,
								() =>
									{
										_calibrationViewModel?.Cancel();
									});
						});
			}
			catch (Exception exception)
			{
				// Unlike the checks above, an exception while starting ends the flow with Fail
				// rather than Error.
				this.LogError("CreateNewProfileFlow: Failed to create new profile: " + exception);
				HandleDone(ConfigurationResult.Fail);
			}
		}

		private void OnNewProfileCreated(object sender, EventArgs eventArgs)
		{
			// The name the user typed becomes a profile name with no corrective lens set.
			var profileName = CalibrationProfileConfigurationUtils.CreateProfileName(
				_newProfileViewModel.Name,
				CorrectiveLens.None);

			// If the naming window completes without kept calibration data, the flow ends with
			// Error and no profile is created.
			if (_calibrationData == null || _calibrationData.Calibration == null)
			{
				this.LogError($"No calibration data to store for profile {profileName}");

				HandleDone(ConfigurationResult.Error);
				return;
			}

			// The profile is created before data is stored; if storing then fails (or either task
			// faults), the new profile still exists and the result is NotSaved.
			try
			{
				// Result blocks until each storage task finishes; a faulted task throws and is
				// handled by the catch below.
				if (!_calibrationDataStorage.TryCreateNewProfile(profileName).Result)
				{
					this.LogDebug("Failed to set calibration data");

					HandleDone(ConfigurationResult.NotSaved);
					return;
				}

				if (!_calibrationDataStorage.TrySetCalibrationData(_calibrationFlowConfiguration.EyeTrackerUrl, profileName, _calibrationData.NumberOfCalibrationPoints, _calibrationData.Calibration).Result)
				{
					this.LogDebug("Failed to set calibration data");

					HandleDone(ConfigurationResult.NotSaved);
					return;
				}
			}
			catch (Exception exception)
			{
				this.LogDebug($"Failed to set calibration data. Possible changed tracking device: {exception.Message}");

				HandleDone(ConfigurationResult.NotSaved);
				return;
			}

			// Pass is posted through the invoker from a continuation after one second, so success
			// raises Done later on the invoker. Every failure above raises Done at once on the
			// calling thread.
			Task.Delay(TimeSpan.FromMilliseconds(1000)).ContinueWith(_ =>
																		{
																			this._invoker.Invoke(() => { this.HandleDone(ConfigurationResult.Pass); });
																		});
		}

		private void OnNewProfileCanceled(object sender, EventArgs eventArgs)
		{
			HandleDone(ConfigurationResult.Aborted);
		}

		private void CalibrationViewModelOnCompleted(
			object sender,
			CalibrationResultEventArgs calibrationResultEventArgs)
		{
			switch (calibrationResultEventArgs.Result)
			{
				case CalibrationResult.Success:
					// The data is kept for OnNewProfileCreated. Done is not raised here because
					// the flow continues in the naming window.
					this._calibrationData = calibrationResultEventArgs.CalibrationData;
					this._invoker.BeginInvoke(
						() =>
							{
								WindowPresenter.ShowWindowDialog<CreateNewProfileWindow>(this._screenBoundsPixelRect, this._newProfileViewModel, () => { this._newProfileViewModel.Cancel(); });
							});
					break;
				case CalibrationResult.ConnectionError:
					this.HandleDone(ConfigurationResult.NoConnection);
					break;
				case CalibrationResult.AllPointsFailed:
				case CalibrationResult.CalibrationError:
					this.HandleDone(ConfigurationResult.Error);
					break;
				case CalibrationResult.Aborted:
					this.HandleDone(ConfigurationResult.Aborted);
					break;
				default:
					throw new ArgumentOutOfRangeException(calibrationResultEventArgs.Result.ToString());
			}
		}

		private void HandleDone(ConfigurationResult result)
		{
			// Cleanup runs for every outcome and before any Done handler runs.
			this._newProfileViewModel?.CleanupAfterCompletion();

			this.Done?.Invoke(this, new ConfigurationResultEventArgs(result));
		}
	}
}
