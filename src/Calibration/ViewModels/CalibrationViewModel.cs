/*
 * Runs a calibration flow of three steps, which are eye positioning, the calibration process and a
 * failure screen, through a FlowNavigator built in Init. Init stores the configuration, derives
 * the point count, stimulus size and on-screen calibration points, hooks handlers onto the three
 * child view models and starts the navigator. Cancel and Restart rely on Init having run, because
 * Navigator stays null until then. Child events either move the navigator to another step or end
 * the flow through StopCalibration, which stops the children, raises Completed and raises
 * CloseWindow one second later. Dispose removes the handlers that Init attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Tobii.EyeX.Common;
using Tobii.EyeX.Common.Extensions;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.Extensions;
using Tobii.EyeX.Configuration.Common.Localization;
using Tobii.EyeX.Configuration.Common.Presentation;
using Tobii.EyeX.Configuration.Common.Statistics;
using Tobii.EyeX.Configuration.ConfigurationFlows;
using Tobii.EyeX.Configuration.InteractionEngine;
using Size = Tobii.EyeX.Common.Mathematics.Size;
using Rectangle = Tobii.EyeX.Common.Mathematics.Rectangle;

namespace Tobii.EyeX.Configuration.Calibration.ViewModels
{
    public class CalibrationViewModel : PropertyChangedBase
    {
        private readonly IStatisticsRecorder _statisticsRecorder;
        private double _targetStimuliSize;
        private CalibrationType _calibrationType;
        private CalibrationProcessViewModel _calibrationProcessViewModel;
        private EyesPositioningViewModel _eyesPositioningViewModel;
        private CalibrationProcessFailedResultViewModel _calibrationProcessFailedResultViewModel;
        /// <summary>
        /// Counts Try Again presses on the failure screen and is sent with every statistics record.
        /// Nothing in this class resets it.
        /// </summary>
        private int _numberOfRecalibrationRounds;
        /// <summary>
        /// Set in Init from the calibration type. It selects the template points and is passed into
        /// CalibrationData when the flow ends.
        /// </summary>
        private int _numberOfCalibrationPoints;
        private CalibrationFlowConfiguration _calibrationFlowConfiguration;

        public CalibrationViewModel(IStatisticsRecorder statisticsRecorder,
            EyesPositioningViewModel eyesPositioningViewModel,
            CalibrationProcessViewModel calibrationProcessViewModel,
            CalibrationProcessFailedResultViewModel calibrationProcessFailedResultViewModel)
        {
            _statisticsRecorder = statisticsRecorder;
            _eyesPositioningViewModel = eyesPositioningViewModel;
            _calibrationProcessViewModel = calibrationProcessViewModel;
            _calibrationProcessFailedResultViewModel = calibrationProcessFailedResultViewModel;
        }

        public event EventHandler<CalibrationResultEventArgs> Completed;

        public event EventHandler CloseWindow;

        public IEnumerable<Vector2> CalibrationPoints { get; private set; }

        public FlowNavigator Navigator { get; private set; }

        public void Init(
            CalibrationFlowConfiguration calibrationFlowConfiguration,
            CalibrationType calibrationType)
        {
            _calibrationFlowConfiguration = calibrationFlowConfiguration;
            _calibrationType = calibrationType;
            // This check runs after the configuration and type fields are assigned but before
            // points or the navigator exist. A G5 tracker therefore leaves Navigator null.
            if (_calibrationFlowConfiguration.EyeTrackerGeneration == "G5")
            {
                throw new InvalidOperationException("Do not support generation G5 trackers.");
            }
            // The point count has to be set before InitCalibrationPoints, which reads it.
            // InitNavigator has to run before Start, because it creates Navigator.
            _numberOfCalibrationPoints = CalibrationHelper.GetNumberOfCalibrationPoints(calibrationType);
            _targetStimuliSize = CalibrationHelper.GetRecommendedStimuliSize(calibrationFlowConfiguration.DisplaySize);
            InitCalibrationPoints(calibrationFlowConfiguration.DisplaySize, calibrationFlowConfiguration.ScreenBoundsPixels);
            InitNavigator();
            Navigator.Start();
        }

        /// <summary>
        /// Completed is raised synchronously, before the first await, so subscribers see the result
        /// before this method returns to its caller. CloseWindow follows after the delay. The
        /// null-conditional calls skip children that Dispose has already cleared. When no
        /// calibration bytes are given, CalibrationData receives null together with the point
        /// count.
        /// </summary>
        private async void StopCalibration(CalibrationResult calibrationResult, byte[] calibrationData = null)
        {
            this.LogInfo("CalibrationViewModel: StopCalibration");
            _eyesPositioningViewModel?.Stop();
            _calibrationProcessViewModel?.Stop();

            Completed?.Invoke(this, new CalibrationResultEventArgs(calibrationResult, new CalibrationData(calibrationData, _numberOfCalibrationPoints)));

            // Wait a while before closing down.
            await Task.Delay(1000);
            CloseWindow?.Invoke(this, EventArgs.Empty);
        }

        public void Cancel()
        {
            // Ends the flow with Aborted and no calibration data. The failure screen's Canceled
            // handler and an aborted eye-positioning step also end here.
            StopCalibration(CalibrationResult.Aborted);
        }

        public void Restart()
        {
            // Restart needs Init to have run. From the failure step it returns straight to
            // positioning. The process step is stopped first only when it is the current step.
            if (Navigator.CurrentStep is EyesPositioningViewModel)
            {
                // We are already in beginning -> do nothing
                return;
            }
            if (Navigator.CurrentStep is CalibrationProcessViewModel)
            {
                _calibrationProcessViewModel.Stop();
            }
            Navigator.GoToStep<EyesPositioningViewModel>();
        }

        /// <summary>
        /// Each child is unhooked from the handlers that InitNavigator attached, so its later
        /// events no longer reach this instance. Each field is then nulled, so StopCalibration's
        /// null checks skip it.
        /// </summary>
        protected override void Dispose(bool disposeManaged)
        {
            if (_eyesPositioningViewModel != null)
            {
                _eyesPositioningViewModel.Activated -= EyesPositioningViewModelOnActivated;
                _eyesPositioningViewModel.Completed -= EyesPositioningViewModelOnCompleted;
                _eyesPositioningViewModel.Dispose();
                _eyesPositioningViewModel = null;
            }
            if (_calibrationProcessViewModel != null)
            {
                _calibrationProcessViewModel.Activated -= CalibrationProcessViewModelOnActivated;
                _calibrationProcessViewModel.CalibrationCompleted -= CalibrationProcessViewModelOnCalibrationCompleted;
                _calibrationProcessViewModel = null;
            }
            if (_calibrationProcessFailedResultViewModel != null)
            {
                _calibrationProcessFailedResultViewModel.TriedAgain -= CalibrationProcessFailedResultViewModelOnTriedAgain;
                _calibrationProcessFailedResultViewModel.Canceled -= CalibrationProcessFailedResultViewModelOnCanceled;
                _calibrationProcessFailedResultViewModel.Dispose();
                _calibrationProcessFailedResultViewModel = null;
            }
        }

        /// <summary>
        /// This runs on every activation of the process step, so a retry from the failure screen
        /// rebuilds the parameters from the stored configuration, stimulus size, type and a fresh
        /// array of the calibration points.
        /// </summary>
        private void CalibrationProcessViewModelOnActivated(object sender, EventArgs eventArgs)
        {
            var calibrationParameters = new CalibrationParameters(
                _calibrationFlowConfiguration,
                _targetStimuliSize,
                _calibrationType,
                CalibrationPoints.ToArray());
            _calibrationProcessViewModel.InitCalibrationProcess(calibrationParameters);
        }

        private void CalibrationProcessViewModelOnCalibrationCompleted(
            object sender,
            CalibrationProcessEventArgs calibrationProcessEventArgs)
        {
            var result = calibrationProcessEventArgs.Result;
            this.LogInfo(
                $"Calibration completed with result : {result}");
            // Only Success, ConnectionError and Aborted close the flow. AllPointsFailed and
            // CalibrationError keep it open on the failure screen, where the user can retry or
            // cancel. Any other result does nothing here. For example, success after two retries
            // records "calibration.completed.success" with 2.
            switch (result)
            {
                case CalibrationResult.Success:
                    _statisticsRecorder.Record("calibration.completed.success", _numberOfRecalibrationRounds);
                    CalibrationHelper.LogCalibrationDataInfo(calibrationProcessEventArgs.Calibration);
                    StopCalibration(result, calibrationProcessEventArgs.Calibration);
                    break;
                case CalibrationResult.AllPointsFailed:
                case CalibrationResult.CalibrationError:
                    // The arrow cursor is forced here because the failure screen waits for user
                    // input.
                    Mouse.OverrideCursor = Cursors.Arrow;
                    _statisticsRecorder.Record("calibration.completed.failed", _numberOfRecalibrationRounds);
                    Navigator.GoToStep<CalibrationProcessFailedResultViewModel>();
                    break;
                case CalibrationResult.ConnectionError:
                    _statisticsRecorder.Record("calibration.completed.failed", _numberOfRecalibrationRounds);
                    // The message box is shown before StopCalibration, so Completed is raised only
                    // after the user dismisses it.
                    ShowErrorMessage();
                    StopCalibration(result);
                    break;
                case CalibrationResult.Aborted:
                    _statisticsRecorder.Record("calibration.canceled", _numberOfRecalibrationRounds);
                    StopCalibration(result);
                    break;
            }
        }

        private void ShowErrorMessage()
        {
            var message = LanguageResources.CalibrationFlow_MessageBody_LostConnection;
            // When the localized message is null, nothing is logged or shown, but the caller still
            // stops the calibration.
            if (message != null)
            {
                this.LogWarning(string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    "CalibrationFlow: Calibration completed with error {0}",
                    message));
                CustomMessageBox.Show(message, LanguageResources.CalibrationFlow_MessageHeading_Error, MessageBoxButton.OK);
            }
        }

        private void InitNavigator()
        {
            // Both child steps receive the calibration type before they are subscribed and placed
            // in the navigator. The welcome message is enabled only for NewProfile calibrations.
            _eyesPositioningViewModel.CalibrationType = _calibrationType;
            _eyesPositioningViewModel.EyePositioningCloseStrategy = EyePositioningCloseStrategy.ClosedIfValidEyePosition;
            _eyesPositioningViewModel.Activated += EyesPositioningViewModelOnActivated;
            _eyesPositioningViewModel.Completed += EyesPositioningViewModelOnCompleted;
            _calibrationProcessViewModel.CalibrationType = _calibrationType;
            _calibrationProcessViewModel.ShowWelcomeMessage = _calibrationType == CalibrationType.NewProfile;
            _calibrationProcessViewModel.IsIntegrationTypeBuiltInBase = _calibrationFlowConfiguration.EyeTrackerIntegrationType.IsBuiltInBase();
            _calibrationProcessViewModel.Activated += CalibrationProcessViewModelOnActivated;
            _calibrationProcessViewModel.CalibrationCompleted += CalibrationProcessViewModelOnCalibrationCompleted;
            _calibrationProcessFailedResultViewModel.TriedAgain += CalibrationProcessFailedResultViewModelOnTriedAgain;
            _calibrationProcessFailedResultViewModel.Canceled += CalibrationProcessFailedResultViewModelOnCanceled;

            // The array lists the steps in the order the flow first visits them: positioning,
            // process, then failure.
            var steps = new IStep[] { _eyesPositioningViewModel, _calibrationProcessViewModel, _calibrationProcessFailedResultViewModel };

            Navigator = new FlowNavigator(steps);
        }

        private void EyesPositioningViewModelOnCompleted(object sender, CalibrationResult calibrationResult)
        {
            // Success moves on to the calibration process. Aborted goes through Cancel. Any other
            // result ends the flow at once with that result and no data.
            switch (calibrationResult)
            {
                case CalibrationResult.Success:
                    Navigator.GoToStep<CalibrationProcessViewModel>();
                    break;
                case CalibrationResult.Aborted:
                    Cancel();
                    break;
                default:
                    StopCalibration(calibrationResult);
                    break;
            }
        }

        private void EyesPositioningViewModelOnActivated(object sender, EventArgs eventArgs)
        {
            // The profile item is built from the configured profile name and tracked eyes, and
            // positioning starts against the configured tracker URL. The cast assumes this handler
            // is attached only to an EyesPositioningViewModel, as InitNavigator does.
            var profile = new CalibrationProfileListItem(_calibrationFlowConfiguration.ProfileName, _calibrationFlowConfiguration.TrackedEyes);
            ((EyesPositioningViewModel)sender).Start(_calibrationFlowConfiguration.EyeTrackerUrl, profile);
        }

        private void CalibrationProcessFailedResultViewModelOnTriedAgain(object sender, EventArgs eventArgs)
        {
            // The count is incremented before navigating, so the next completion or cancel record
            // includes this round.
            _numberOfRecalibrationRounds++;
            Navigator.GoToStep<CalibrationProcessViewModel>();
        }

        private void CalibrationProcessFailedResultViewModelOnCanceled(object sender, EventArgs eventArgs)
        {
            Cancel();
        }

        private void InitCalibrationPoints(Size monitorSize, Rectangle screenBounds)
        {
            // The calibration area is computed from the screen bounds and the physical monitor
            // size. The template points come from CalibrationHelper for the stored point count.
            var areaOnScreen = CalibrationAreaCalculator.GetCalibrationAreaInPixelsFromMonitorSize(screenBounds, monitorSize, 10);
            var calibrationPoints = CalibrationHelper.GetCalibrationPoints(_numberOfCalibrationPoints);

            // If there is no second screen or the second screen is attached 
            // in such a way that its edges are perfectly aligned with the 
            // edges of the virtual screen offer the calibration over a wider
            // area.
            if (screenBounds == areaOnScreen ||
                (screenBounds.Left.IsCloseTo(areaOnScreen.Left) &&
                 screenBounds.Right.IsCloseTo(areaOnScreen.Right) &&
                 screenBounds.Top.IsCloseTo(areaOnScreen.Top) &&
                 screenBounds.Bottom.IsCloseTo(areaOnScreen.Bottom)))
            {
                // The area matches the screen exactly or within IsCloseTo tolerance on all four
                // edges, so the template points are used unchanged.
                CalibrationPoints = calibrationPoints;
            }
            else
            {
                // Here the area differs from the screen bounds, so ScalePoints maps the template
                // points using both rectangles. The result is stored as CalibrationPoints for
                // CalibrationProcessViewModelOnActivated.
                CalibrationPoints = CalibrationHelper.ScalePoints(calibrationPoints, areaOnScreen, screenBounds);
            }
        }
    }
}
