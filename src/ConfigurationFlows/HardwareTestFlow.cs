/*
 * Runs a hardware test that checks whether the eye tracker delivers enough gaze data, shows PASS
 * or FAIL and reports the result through Done. Run picks a tracker URL, can validate the monitor,
 * and shows a window bound to this object. When the eye positioning view activates, it starts
 * streaming gaze data, which is forwarded to the gaze data validator. The validator's
 * ValidationDone, a failed monitor check, a missing URL and an error from the view all lead into
 * HardwareTestDone. A lock-guarded flag lets only the first of these results write test results,
 * display the outcome for three seconds and close.
 */
namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
	using System;
	using System.Globalization;
	using System.Threading.Tasks;

	using Tobii.Common.Logging;
	using Tobii.EyeX.Common;
	using Tobii.EyeX.Configuration.Calibration;
	using Tobii.EyeX.Configuration.Calibration.ViewModels;
	using Tobii.EyeX.Configuration.Common;
	using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
	using Tobii.EyeX.Configuration.Common.Presentation;
	using Tobii.EyeX.Configuration.HardwareTest;
	using Tobii.EyeX.Configuration.InteractionEngine;
	using Tobii.Interaction.Model;

	public class HardwareTestFlow : PropertyChangedBase, IConfigurationFlow
	{
		#region Event Handling

		public event EventHandler<ConfigurationResultEventArgs> Done;
		#endregion

		#region Private fields

		/// <summary>
		/// Guards _hasPassedOrFailed so that starting validation and claiming a result never
		/// interleave.
		/// </summary>
		private readonly object _lockObject = new object();

		/// <summary>
		/// Time to let eye position view run after validation is done
		/// </summary>
		private const int ShowEyesPositioningViewTimeoutSeconds = 3;
		/// <summary>
		/// Defaults applied in the constructor; the factory overrides each one only with a positive
		/// value.
		/// </summary>
		private const int DefaultTimeoutSeconds = 7;
		private const int DefaultRequiredSamples = 60;
		private const int DefaultSampleTimeSeconds = 3;
		private readonly IInvoker _invoker;
		private readonly IHardwareValidator _hardwareValidator;
		private readonly IShowWindow _showWindow;
		/// <summary>
		/// Set by the first result to reach HardwareTestDone and cleared when a new validation
		/// starts; while it is set, later results are ignored.
		/// </summary>
		private bool _hasPassedOrFailed;
		private readonly IGazeDataValidator _gazeDataValidator;
		private readonly IInteractionStateProvider _interactionStateProvider;
		private EyeTrackerUrl _eyeTrackerUri;
		private readonly IConnectedEyeTrackerFactory _connectedEyeTrackerFactory;
		private string _hardwareTestResult = string.Empty;

        #endregion

		public HardwareTestFlow(
			IConnectedEyeTrackerFactory connectedEyeTrackerFactory,
			IInvoker invoker,
			IHardwareValidator hardwareValidator,
			IShowWindow showWindow,
			IGazeDataValidator gazeDataValidator,
			IInteractionStateProvider interactionStateProvider,
			EyesPositioningViewModel eyesPositioningViewModel)
		{
			_invoker = invoker;
			_hardwareValidator = hardwareValidator;
			_showWindow = showWindow;
			_connectedEyeTrackerFactory = connectedEyeTrackerFactory;
			_gazeDataValidator = gazeDataValidator;
			_interactionStateProvider = interactionStateProvider;
			_gazeDataValidator.ValidationDone += GazeDataValidatorOnValidationDone;
			EyesPositioningViewModel = eyesPositioningViewModel;
			EyesPositioningViewModel.CalibrationType = CalibrationType.Recalibration;
			EyesPositioningViewModel.EyePositioningCloseStrategy = EyePositioningCloseStrategy.ClosableByUser;
			EyesPositioningViewModel.GazeData += EyesPositioningViewModelOnGazeData;
			EyesPositioningViewModel.Activated += EyesPositioningViewModelOnActivated;
			EyesPositioningViewModel.Completed += EyesPositioningViewModelOnCompleted;
			TimeoutSeconds = DefaultTimeoutSeconds;
			RequiredSamples = DefaultRequiredSamples;
			SampleTimeSeconds = DefaultSampleTimeSeconds;
		}

		#region IConfigurationFlow interface members

		public event EventHandler CloseWindow;
		public EyesPositioningViewModel EyesPositioningViewModel { get; private set; }
		public int RequiredSamples { get; set; }
		public int SampleTimeSeconds { get; set; }
		public int TimeoutSeconds { get; set; }
		public bool ShouldPerformMonitorValidation { get; set; }

		public bool ShowHardwareTestResult => !string.IsNullOrEmpty(HardwareTestResult);

		public string HardwareTestResult
		{
			get => _hardwareTestResult;
			set
			{
				// Both notifications are raised because ShowHardwareTestResult is derived from
				// this value and has no setter of its own.
				if (_hardwareTestResult != value)
				{
					_hardwareTestResult = value; 
					NotifyPropertyChanged(() => HardwareTestResult);
					NotifyPropertyChanged(() => ShowHardwareTestResult);
				}
			}
		}

		public FlowType Type => FlowType.HardwareTest;

		public void Run(EyeTrackerUrl eyeTrackerUri)
		{
			_eyeTrackerUri = eyeTrackerUri;
			// With no URL given, the interaction state provider's URL is used. If that also yields
			// none, the test fails once the eye positioning view activates.
			if (_eyeTrackerUri == null)
			{
				_interactionStateProvider.TryGetEyeTrackerUrl(out _eyeTrackerUri);
			}

			StartHardwareTest();
		}

		public void StopFlow()
		{
			EyesPositioningViewModel?.Stop();
		}
		#endregion


		protected override void Dispose(bool disposeManaged)
		{
			if (EyesPositioningViewModel != null)
			{
				EyesPositioningViewModel.GazeData -= EyesPositioningViewModelOnGazeData;
				EyesPositioningViewModel.Activated -= EyesPositioningViewModelOnActivated;
				EyesPositioningViewModel.Completed -= EyesPositioningViewModelOnCompleted;
				EyesPositioningViewModel.Dispose();
				EyesPositioningViewModel = null;
			}

			if (_gazeDataValidator != null)
			{
				_gazeDataValidator.ValidationDone -= GazeDataValidatorOnValidationDone;
				_gazeDataValidator.Dispose();
			}
		}

		private void StartHardwareTest()
		{
			_invoker.BeginInvoke(() =>
			{
				_showWindow.Set(this);

				// On the UI thread, the window is bound first. A failed monitor check still shows
				// the window and fails the test once Show completes, so the failure text appears
				// in it. Without a URL or the flag set, the window is shown with no check.
				if (_eyeTrackerUri != null && ShouldPerformMonitorValidation)
				{
					if (_hardwareValidator.Validate(_eyeTrackerUri) == false)
					{
						this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Hardware test fail {0}", _hardwareValidator.ValidationFailText));

						_showWindow.Show()
							.Then(() =>
							{
								FailTest(_hardwareValidator.ValidationFailText);
							});

						return;
					}
				}

				_showWindow.Show();
			});
		}

		private void EyesPositioningViewModelOnGazeData(object sender, StreamEngine.tobii_gaze_data_t gazeData)
		{
			_gazeDataValidator.HandleGazeData(gazeData);
		}

		private void EyesPositioningViewModelOnCompleted(object sender, CalibrationResult calibrationResult)
		{
			this.LogInfo("Eye positioning view completed with code: " + calibrationResult.ToString());
			// Only connection and calibration errors fail the test here; other results, such as
			// Aborted, leave the outcome to the validator.
			if (calibrationResult == CalibrationResult.ConnectionError || calibrationResult == CalibrationResult.CalibrationError)
			{
				this.LogWarning("Hardware test error in eye positioning view with code: " + calibrationResult.ToString());
				FailTest();
			}
		}

		private void EyesPositioningViewModelOnActivated(object sender, EventArgs e)
		{
			if (_eyeTrackerUri == null)
			{
				this.LogInfo("Hardware test fail as no configured eye tracker url, could be connection problem or problem with starting engine");
				FailTest();
				return;
			}

			// Gaze streaming for both eyes starts before validation begins with the configured
			// sample count, sample time and timeout.
			EyesPositioningViewModel.Start(_eyeTrackerUri, new CalibrationProfileListItem("", Interaction.Framework.TrackedEyes.Both));

			lock (_lockObject)
			{
				_gazeDataValidator.StartValidation(RequiredSamples, SampleTimeSeconds, TimeoutSeconds);

				// Cleared under the same lock that HardwareTestDone checks, so one result from
				// this validation run is accepted.
				_hasPassedOrFailed = false;
			}
		}

		public void GazeDataValidatorOnValidationDone(object sender, ValidationResultEventArgs validationResultEventArgs)
		{
			HardwareTestDone(validationResultEventArgs);
		}

		private void FailTest(string message = "")
		{
			// A failure carries zero passed time and the given text, which is shown after FAIL.
			HardwareTestDone(new ValidationResultEventArgs(false, TimeSpan.Zero) { DetailedInfo = message });
		}

		private void HardwareTestDone(ValidationResultEventArgs validationResultEventArgs)
		{
			try
			{
				lock (_lockObject)
				{
					if (_hasPassedOrFailed)
					{
						return;
					}

					// Claiming the flag inside the lock means only one caller goes on to write
					// results and raise Done; the remaining steps run outside the lock.
					_hasPassedOrFailed = true;

					this.LogInfo("Completed hardware test with result: " + $"{validationResultEventArgs.Passed}");
				}

				// Sample forwarding stops and validation is aborted now that a result has been
				// taken.
				EyesPositioningViewModel.GazeData -= EyesPositioningViewModelOnGazeData;

				_gazeDataValidator.AbortValidation();

				TestResultManager.WriteTestResult(_connectedEyeTrackerFactory, validationResultEventArgs.Passed, _eyeTrackerUri, SampleTimeSeconds, RequiredSamples, TimeoutSeconds);

				if (!validationResultEventArgs.Passed)
				{
					ShowPassOrFailThenExit(validationResultEventArgs.Passed, $"{validationResultEventArgs.DetailedInfo}");
					return;
				}

				// A pass reached in under three seconds has its display delayed by the remaining
				// time. Example: a pass after 1.5 s gives -1500, so the display waits 1500 ms. A
				// pass after 4 s gives 1000 and is shown at once, as is any value within 1 ms of
				// zero.
				var waitTimeMs = validationResultEventArgs.PassedValidationTime.TotalMilliseconds - (ShowEyesPositioningViewTimeoutSeconds * 1000d);

				if (Math.Abs(waitTimeMs) < 1 || waitTimeMs > 1)
				{
					ShowPassOrFailThenExit(validationResultEventArgs.Passed);
				}
				else
				{
					// The continuation runs off the UI thread; ShowPassOrFailThenExit marshals its
					// UI work through the invoker.
					Task.Delay((int)Math.Abs(waitTimeMs)).ContinueWith(t =>
					{
						ShowPassOrFailThenExit(validationResultEventArgs.Passed);
					});
				}
			}
			catch (Exception ex)
			{
				this.LogError("Error while writing hardware Test results: ", ex);
				// The result is taken already, so the test ends here with Fail rather than never.
				ShowPassOrFailThenExit(false, ex.Message);
			}
		}

		/// <summary>
		/// Because this is async void, callers do not wait for it. It stops the eye positioning
		/// view, sets PASS or FAIL with the message, waits three seconds, then raises CloseWindow
		/// and Done on the invoker.
		/// </summary>
		private async void ShowPassOrFailThenExit(bool passed, string failMessage = "")
		{
			EyesPositioningViewModel.Stop();

			_invoker.BeginInvoke(() =>
			{
				HardwareTestResult = passed ? "PASS" : $"FAIL {failMessage}";
			});
			await Task.Delay(ShowEyesPositioningViewTimeoutSeconds * 1000);

			_invoker.BeginInvoke(() =>
			{
				// CloseWindow is raised before Done in the same invoker call, so the window closes
				// before listeners act on the result.
				CloseWindow?.Invoke(this, EventArgs.Empty);
				Done?.Invoke(this, new ConfigurationResultEventArgs(passed ? ConfigurationResult.Pass : ConfigurationResult.Fail));
			});
		}
	}
}
