/*
 * Drives the mapping of an eye tracker to one monitor through a small state machine. Start checks
 * its inputs, then either loads eye tracker data and any stored mapping, or goes straight to
 * mapping when data is cached from an earlier run. Mapping hands a moving-lines setup to a child
 * screen plane view model. That child's Completed event yields the monitor size and offset, which
 * become an EyeTrackerToMonitorMapping that is then saved. Results reach listeners through
 * Completed and warnings through ShowMessageBox, and one CancellationTokenSource is shared by the
 * load and save steps.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Tobii.Common.Logging;
using Tobii.EyeX.Common;
using Tobii.EyeX.Common.Extensions;
using Tobii.EyeX.Common.WindowsRegistry;
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.Localization;
using Tobii.EyeX.Configuration.Common.MessageBox;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Configuration.Extensions;

namespace Tobii.EyeX.Configuration.StandardMapping.ViewModels
{
    public class MonitorMappingViewModel : PropertyChangedBase
    {
        private readonly IVirtualScreen _virtualScreen;
        private readonly IEyeTrackerDataLoader _loadEyeTrackerDataHelper;
        /// <summary>
        /// Read from while loading, to get any existing mapping, and written to while saving the
        /// new one.
        /// </summary>
        private readonly IDisplaySetupStorage _displaySetupResultStore;
        private readonly IMovingLinesScreenPlaneSetupFactory _movingLinesScreenPlaneSetupFactory;

        /// <summary>
        /// Holds the stored mapping read while loading and is handed to the setup factory. It is
        /// then replaced by the newly measured mapping before saving, and Start clears it.
        /// </summary>
        private EyeTrackerToMonitorMapping _monitorMapping;
        private StandardMappingState _state;
        /// <summary>
        /// The state before the last GoToState transition. Retry returns to it, while Stop and
        /// Start set State directly and leave it untouched.
        /// </summary>
        private StandardMappingState _previousState;

        public PhysicalMonitorInstanceId PhysicalMonitorInstanceId { get; set; }
        public PhysicalMonitorInstanceId PersistedMonitorInstanceId { get; set; }
        public Uri EyeTrackerUri { get; set; }
        /// <summary>
        /// Kept across Start calls so a later Start skips loading; it only changes when a load
        /// assigns it, including to null.
        /// </summary>
        private CachedEyeTrackerData _cachedEyeTrackerData;
        private CancellationTokenSource _cancellationTokenSource;

        public event EventHandler<GenericEventArgs<MappingResult>> Completed;

        public event EventHandler<MessageBoxEventArgs> ShowMessageBox;

        /// <summary>
        /// In Mapping, Loading, SavingConfiguration and Error exactly one of these three flags is
        /// true; in Idle all three are false.
        /// </summary>
        public bool ShowMapping => _state == StandardMappingState.Mapping;
        public bool ShowWaiting => _state == StandardMappingState.Loading || _state == StandardMappingState.SavingConfiguration;
        public bool ShowError => _state == StandardMappingState.Error;
        public static string SupportLink => SupportLinkHelper.GetSupportLink();

        private StandardMappingState State
        {
            get => _state;

            set
            {
                // Equal values return early so no notifications fire for a no-op.
                if (_state == value)
                {
                    return;
                }

                _state = value;
                // The derived flags are notified rather than State itself, since State is private
                // and the view binds to the flags.
                NotifyPropertyChanged(() => ShowWaiting);
                NotifyPropertyChanged(() => ShowError);
                NotifyPropertyChanged(() => ShowMapping);
            }
        }

        
        public virtual ScreenPlaneSetupViewModel ScreenPlaneSetupViewModel { get; private set; }

        public MonitorMappingViewModel()
        {
        }

        public MonitorMappingViewModel(IVirtualScreen virtualScreen,
            IEyeTrackerDataLoader loadEyeTrackerDataHelper,
            IDisplaySetupStorage displaySetupResultStore,
            IMovingLinesScreenPlaneSetupFactory movingLinesScreenPlaneSetupFactory,
            ScreenPlaneSetupViewModel screenPlaneSetupViewModel)
        {
            _virtualScreen = virtualScreen;
            _loadEyeTrackerDataHelper = loadEyeTrackerDataHelper;
            _displaySetupResultStore = displaySetupResultStore;
            _movingLinesScreenPlaneSetupFactory = movingLinesScreenPlaneSetupFactory;

            ScreenPlaneSetupViewModel = screenPlaneSetupViewModel;

            State = StandardMappingState.Idle;
        }

        public void Stop()
        {
            this.LogInfo("EyePositioningViewModel: Stop");
            // Cancels any pending load or save; the source is kept and only disposed by the next
            // Start or by Dispose. Setting Idle afterwards makes an in-flight save return without
            // raising Completed, because the save checks State after its await.
            _cancellationTokenSource?.Cancel();
            State = StandardMappingState.Idle;
        }

        public void Start()
        {
            // Both inputs are checked before anything changes, so a Start that throws leaves the
            // view model as it was.
            if (PhysicalMonitorInstanceId == null)
            {
                throw new InvalidOperationException("No defined PhysicalMonitorInstanceId");
            }
            if (EyeTrackerUri == null)
            {
                throw new InvalidOperationException("Need to set EyeTrackerUrl before starting mapping");
            }

            // Removing before adding keeps a single subscription across repeated Starts;
            // OnMappingCompleted also removes itself once it has handled a result.
            ScreenPlaneSetupViewModel.Completed -= OnMappingCompleted;
            ScreenPlaneSetupViewModel.Completed += OnMappingCompleted;

            // Set through the property, not GoToState, so _previousState is untouched and the
            // GoToState call below is never ignored as a repeat, even if the last run was left in
            // Loading.
            State = StandardMappingState.Idle;
            _monitorMapping = null;
            // A load or save still pending from an earlier Start is cancelled before its source
            // is replaced.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = new CancellationTokenSource();

            // Example: a first Start loads; after Stop, a second Start finds the data cached and
            // goes straight to the aspect ratio check and Mapping, with _monitorMapping already
            // cleared above.
            if (_cachedEyeTrackerData == null)
            {
                GoToState(StandardMappingState.Loading);
            }
            else
            {
                StartMapping();
            }
        }

        public void Retry()
        {
            // After a failed load _previousState is Loading, so this loads again; after a failed
            // save it is SavingConfiguration, so the same _monitorMapping is stored again.
            GoToState(_previousState);
        }

        protected override void Dispose(bool disposeManaged)
        {
            if (disposeManaged)
            {
                // Cancelling before disposing lets pending loads and saves observe cancellation;
                // nulling the field keeps Stop and Start from touching the disposed source.
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Cancel();
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
                if (ScreenPlaneSetupViewModel != null)
                {
                    // Unsubscribed before the child is disposed so its events no longer reach this
                    // instance.
                    ScreenPlaneSetupViewModel.Completed -= OnMappingCompleted;
                    ScreenPlaneSetupViewModel.Dispose();
                    ScreenPlaneSetupViewModel = null;
                }
            }
        }

        /// <summary>
        /// Callers never wait on this async void method. The Loading and SavingConfiguration cases
        /// resume after their awaits, and by then Stop, Start or Dispose may have changed State.
        /// </summary>
        private async void GoToState(StandardMappingState state)
        {
            if (State == state)
            {
                this.LogInfo($"{nameof(MonitorMappingViewModel)}: Ignore GoToState {state} as already in that state");
                return;
            }

            // Recorded before switching so Retry can return here.
            _previousState = State;
            State = state;

            switch (State)
            {
                case StandardMappingState.Loading:
                    // This run's own token: Start and Dispose replace or clear the field.
                    var cancellationToken = _cancellationTokenSource.Token;
                    try
                    {
                        // Both loads share the token. A cancellation that surfaces as
                        // TaskCanceledException ends this run and leaves State to whichever call
                        // cancelled it.
                        _cachedEyeTrackerData = await _loadEyeTrackerDataHelper.LoadEyeTrackerData(EyeTrackerUri, cancellationToken);
                        _monitorMapping = await _displaySetupResultStore.TryGetDisplaySetupForEyeTrackerAndMonitor(EyeTrackerUri, PhysicalMonitorInstanceId, cancellationToken);
                    }
                    catch (TaskCanceledException)
                    {
                        this.LogInfo("Load eye tracker data task was cancelled before even started");
                        break;
                    }

                    // Stop, a new Start or Dispose may cancel after both loads have finished.
                    // Returning here keeps the stopped run from starting mapping.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // A null result means no usable eye tracker data and routes to Error. That
                    // nested transition records Loading as _previousState.
                    if (_cachedEyeTrackerData == null)
                    {
                        GoToState(StandardMappingState.Error);
                    }
                    else
                    {
                        StartMapping();
                    }
                    // Logged after the nested transition, so it normally reads as Loading to
                    // Mapping or Loading to Error.
                    this.LogDebug($"{nameof(MonitorMappingViewModel)}: Move from state {_previousState} to {State}");
                    break;
                case StandardMappingState.Mapping:
                    // Failures while configuring the child raise Completed with Error but leave
                    // State at Mapping.
                    InitScreenPlaneSetupViewModel();
                    this.LogDebug($"{nameof(MonitorMappingViewModel)}: Move from state {_previousState} to {State}");
                    break;
                case StandardMappingState.SavingConfiguration:
                    var success = false;
                    try
                    {
                        success = await _displaySetupResultStore.TryStoreDisplaySetup(_monitorMapping, _cancellationTokenSource.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        this.LogInfo("Save configuration task was cancelled before even started");
                    }
                    // Stop, Dispose or a new Start may change State while the save is awaited; in
                    // that case neither success nor failure is reported.
                    if (State != StandardMappingState.SavingConfiguration)
                    {
                        return;
                    }
                    // A cancelled save leaves success false, so if State is still
                    // SavingConfiguration it is handled like a failed save.
                    if (success)
                    {
                        RaiseCompleted(MappingResult.Success);
                    }
                    else
                    {
                        this.LogWarning($"{nameof(MonitorMappingViewModel)}: Failed to save configuration");
                        // The nested transition records SavingConfiguration as _previousState,
                        // which is what Retry re-enters.
                        GoToState(StandardMappingState.Error);
                    }
                    break;
                case StandardMappingState.Idle:
                case StandardMappingState.Error:
                default:
                    this.LogDebug($"{nameof(MonitorMappingViewModel)}: Move from state {_previousState} to {State}");
                    break;
            }
        }

        private void StartMapping()
        {
            // This method does not itself wait for the user's answer before entering Mapping; a
            // later Yes raises Completed with Aborted.
            CheckResolutionAndWarnIfNotNative();
            GoToState(StandardMappingState.Mapping);
        }

        private void CheckResolutionAndWarnIfNotNative()
        {
            if (_virtualScreen.MonitorHasRecommendedAspectRatio(PhysicalMonitorInstanceId))
            {
                return;
            }

            this.LogInfo(string.Format(CultureInfo.InvariantCulture, "MonitorMappingViewModel: Monitor {0} doesn't have recommendedAspectRatio and user is asked to open display settings to fix.", PhysicalMonitorInstanceId));

            var messageBoxEventArgs =
                MessageBoxEventArgsFactory.CreateYesNoMessageBoxEventArgs(
                    LanguageResources.StandardMapping_MessageBody_WarningNotRecommendedAspectRatio,
                    LanguageResources.StandardMapping_MessageHeading_WarningNotRecommendedAspectRatio,
                    MessageBoxImage.Exclamation,
                    r =>
                    {
                        // Only Yes acts, opening the display settings and reporting Aborted; any
                        // other answer does nothing and mapping stays active.
                        if (r == MessageBoxResult.Yes)
                        {
                            MonitorMappingHelper.OpenDisplaySettings();
                            RaiseCompleted(MappingResult.Aborted);
                        }
                    });

            // With no subscriber the warning is dropped and mapping goes ahead.
            ShowMessageBox?.Invoke(this, messageBoxEventArgs);
        }

        private void InitScreenPlaneSetupViewModel()
        {
            var eyeTrackerSpecifications = _cachedEyeTrackerData.EyeTrackerSpecifications;
            // A model without specifications ends the run with Completed(Error), while State stays
            // Mapping.
            if (eyeTrackerSpecifications == null)
            {
                this.LogError($"{nameof(MonitorMappingViewModel)}: Could not estimate a moving line screen plane setup, eye tracker model {_cachedEyeTrackerData.ModelName} is not supported");
                RaiseCompleted(MappingResult.Error);
                return;
            }

            // Example: TotalWidth 400 over EyeTrackerWidth 400 gives 1, so LineIsOnSide below
            // becomes true; 800 over 400 gives 2 and false.
            ScreenPlaneSetupViewModel.EyeTrackerToLineWidthProportion = eyeTrackerSpecifications.TotalWidth / eyeTrackerSpecifications.EyeTrackerWidth;

            // These flags only test whether a neighbouring display exists next to this monitor.
            ScreenPlaneSetupViewModel.HasNextDisplay = _virtualScreen.GetNextDisplayDevice(PhysicalMonitorInstanceId) != null;
            ScreenPlaneSetupViewModel.HasPreviousDisplay = _virtualScreen.GetPreviousDisplayDevice(PhysicalMonitorInstanceId) != null;

            // Gets the mapping read during loading, or null when Start cleared it and no load
            // followed because the data was cached.
            var monitorMovingLinesScreenPlaneSetup = _movingLinesScreenPlaneSetupFactory.CreateMovingLinesScreenPlaneSetup(PhysicalMonitorInstanceId, _cachedEyeTrackerData, _monitorMapping);
            if (monitorMovingLinesScreenPlaneSetup == null)
            {
                this.LogError($"{nameof(MonitorMappingViewModel)}: Could not estimate a moving line screen plane setup, failed to start mapping");
                RaiseCompleted(MappingResult.Error);
                return;
            }
            
            ScreenPlaneSetupViewModel.MovingLinesScreenPlaneSetup = monitorMovingLinesScreenPlaneSetup;
            // Uses the proportion set above: a value of at most 1 puts the line on the side.
            ScreenPlaneSetupViewModel.LineIsOnSide = ScreenPlaneSetupViewModel.EyeTrackerToLineWidthProportion <= 1;

            // A model name with no display entry falls back to a generic model chosen by where the
            // line sits.
            var displayingModel = EyeTrackerSpecification.EyeTrackerModelToDisplayForModelName(_cachedEyeTrackerData.ModelName) ??
                                  EyeTrackerSpecification.EyeTrackerModelToDisplayFallback(ScreenPlaneSetupViewModel.LineIsOnSide);
            ScreenPlaneSetupViewModel.DisplayedEyeTrackerModel = displayingModel;
        }
        
        private void OnMappingCompleted(object sender, EventArgs eventArgs)
        {
            // Completions outside Mapping are ignored, for example after Stop set Idle, so a late
            // event cannot start a save.
            if (State != StandardMappingState.Mapping)
            {
                this.LogWarning($"{nameof(MonitorMappingViewModel)}: Received Screen Plane setup completed when not in mapping state");
                return;
            }
            
            // Removed so a repeated event cannot trigger a second save; Start subscribes again for
            // the next run.
            ScreenPlaneSetupViewModel.Completed -= OnMappingCompleted;

            var size = ScreenPlaneSetupViewModel.MovingLinesScreenPlaneSetup.MonitorSizeMillimeters;
            // A zero width or height is treated as a failed estimate; the run ends with
            // Completed(Error) and nothing is saved.
            if (size.Width.Equals(0) || size.Height.Equals(0))
            {
                this.LogWarning($"Failed to estimate monitor size");
                RaiseCompleted(MappingResult.Error);
                return;
            }
            
            // Takes the URL from the loaded data rather than EyeTrackerUri, along with this
            // monitor's id and the measured size and offset.
            _monitorMapping =
                new EyeTrackerToMonitorMapping(
                _cachedEyeTrackerData.EyeTrackerUrl,
                PhysicalMonitorInstanceId,
                ScreenPlaneSetupViewModel.MovingLinesScreenPlaneSetup.MonitorSizeMillimeters,
                ScreenPlaneSetupViewModel.MovingLinesScreenPlaneSetup.ExternalOffsetMillimeters);
            
            GoToState(StandardMappingState.SavingConfiguration);
        }

        private void RaiseCompleted(MappingResult result)
        {
            // Every outcome leaves through here as Success, Aborted or Error.
            Completed?.Invoke(this, new GenericEventArgs<MappingResult>(result));
        }
    }
}
