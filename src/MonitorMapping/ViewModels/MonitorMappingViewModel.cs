/*
 * Runs one eye-tracker-to-monitor mapping session as a small state machine. Start checks the
 * monitor id and tracker url, then either loads tracker data and any stored display setup, or goes
 * straight to mapping when data is already cached. In Mapping it configures the injected screen
 * plane setup view model. When that view model raises Completed, the measured monitor size and
 * offset become a new mapping, which is stored asynchronously. Results reach the host through
 * Completed as a MappingResult, and warnings through ShowMessageBox. One shared cancellation
 * source lets Stop, a new Start or Dispose abandon pending loads and saves.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Tobii.Common.Logging;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Common.WindowsRegistry;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.Common.Localization;
using Tobii.EyeX.Configuration.Common.MessageBox;
using Tobii.EyeX.Configuration.DisplayHandling;

namespace Tobii.EyeX.Configuration.MonitorMapping.ViewModels
{
    public class MonitorMappingViewModel : PropertyChangedBase
    {
        private readonly IVirtualScreen _virtualScreen;
        private readonly IEyeTrackerDataLoader _loadEyeTrackerDataHelper;
        private readonly IDisplaySetupStorage _displaySetupResultStore;
        private readonly IMovingLinesScreenPlaneSetupFactory _movingLinesScreenPlaneSetupFactory;

        /// <summary>
        /// Holds the stored setup found during Loading, which may be null, and hands it to the
        /// factory as a starting point. On completion it is replaced by the freshly measured
        /// mapping, which is the one saved.
        /// </summary>
        private EyeTrackerToMonitorMapping _monitorMapping;
        private MonitorMappingState _state;
        /// <summary>
        /// The state before the last accepted GoToState. For example, a failed load goes Loading to
        /// Error with this set to Loading, so Retry re-enters Loading and loads again.
        /// </summary>
        private MonitorMappingState _previousState;
        /// <summary>
        /// Once loaded, later Start calls skip Loading and reuse this data.
        /// </summary>
        private CachedEyeTrackerData _cachedEyeTrackerData;
        /// <summary>
        /// Null until the first Start; each Start cancels and replaces it, and Dispose clears it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public MonitorMappingViewModel()
        {}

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

            // Set through the property, so bindings are notified if the default enum value differs
            // from Idle.
            State = MonitorMappingState.Idle;
        }

        public event EventHandler<GenericEventArgs<MappingResult>> Completed;

        public event EventHandler<MessageBoxEventArgs> ShowMessageBox;

        /// <summary>
        /// Need to set with identifier for the monitor on which we want to perform mapping
        /// </summary>
        public string PhysicalMonitorInstanceId { get; set; }

        /// <summary>
        /// A persisted monitor instance id
        /// </summary>
        public string PersistedMonitorInstanceId { get; set; }

        /// <summary>
        /// Need to set with url for the eye tracker with which we want to perform mapping
        /// </summary>
        public EyeTrackerUrl EyeTrackerUri { get; set; }

        public bool ShowMapping
        {
            get { return _state == MonitorMappingState.Mapping; }
        }

        public bool ShowWaiting
        {
            get { return (_state == MonitorMappingState.Loading || _state == MonitorMappingState.SavingConfiguration); }
        }

        public bool ShowError
        {
            get { return _state == MonitorMappingState.Error; }
        }

        public static string SupportLink
        {
            get { return SupportLinkHelper.GetSupportLink(); }
        }

        private MonitorMappingState State
        {
            get { return _state; }
            set
            {
                // Equal values return early, so bindings see no redundant change notifications.
                if(_state == value)
                { 
                    return;
                }

                _state = value;

                // The three visibility flags are all derived from _state, so each one is re-raised
                // on every real change.
                NotifyPropertyChanged(() => ShowWaiting);
                NotifyPropertyChanged(() => ShowError);
                NotifyPropertyChanged(() => ShowMapping);
            }
        }

        public virtual ScreenPlaneSetupViewModel ScreenPlaneSetupViewModel { get; private set; }

        /// <summary>
        /// Will stop current mapping. Does not dispose the screen plane setup.
        /// </summary>
        public void Stop()
        {
            this.LogInfo("MonitorMappingViewModel: Stop");

            // The source is cancelled but not disposed here. A later Start or Dispose disposes it,
            // and a pending load sees the cancellation and returns.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel(false);
            }

            // Moving to Idle also makes a save that finishes later skip its result, because of the
            // state check after the save.
            State = MonitorMappingState.Idle;
        }

        /// <summary>
        /// Will start new mapping.
        /// </summary>
        public void Start()
        {
            // Both preconditions must be set by the host before Start; the persisted id is not
            // used here.
            if (PhysicalMonitorInstanceId == null)
            {
                throw new InvalidOperationException("No defined PhysicalMonitorInstanceId");
            }
            if (EyeTrackerUri == null)
            {
                throw new InvalidOperationException("Need to set EyeTrackerUrl before starting mapping");
            }

            // Removing before adding keeps exactly one subscription across repeated Starts, since
            // OnMappingCompleted unsubscribes itself after each run.
            ScreenPlaneSetupViewModel.Completed -= OnMappingCompleted;
            ScreenPlaneSetupViewModel.Completed += OnMappingCompleted;

            // Resetting to Idle first means a Start issued mid-run is not ignored by GoToState's
            // "already in that state" check, for example when the previous run is still Loading.
            State = MonitorMappingState.Idle;

            // Clears the old result. On the cached-data path it stays null, so the factory gets no
            // stored setup.
            _monitorMapping = null;

            // A load or save still pending from an earlier Start is cancelled before its source
            // is replaced.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
            }

            _cancellationTokenSource = new CancellationTokenSource();

            if (_cachedEyeTrackerData == null)
            {
                GoToState(MonitorMappingState.Loading);
            }
            else
            {
                StartMapping();
            }
        }

        /// <summary>
        /// Re-enters whichever state preceded the current one. After a failed save it re-saves the
        /// same _monitorMapping with the current token.
        /// </summary>
        public void Retry()
        {
            GoToState(_previousState);
        }

        protected override void Dispose(bool disposeManaged)
        {
            // Cancelling before disposing stops a pending load from continuing into Mapping. The
            // field is nulled so Stop skips it afterwards.
            if (disposeManaged)
            {
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Cancel();
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }

                if (ScreenPlaneSetupViewModel != null)
                {
                    ScreenPlaneSetupViewModel.Completed -= OnMappingCompleted;
                    ScreenPlaneSetupViewModel.Dispose();
                    ScreenPlaneSetupViewModel = null;
                }
            }
        }
        
        /// <summary>
        /// Declared async void, so callers continue as soon as an await yields and nothing observes
        /// the outcome. State is already updated before any await.
        /// </summary>
        private async void GoToState(MonitorMappingState state)
        {
            if (State == state)
            {
                this.LogInfo(String.Format(CultureInfo.CurrentCulture, "MonitorMappingViewModel: Ignore GoToState {0} as already in that state", state));
                return;
            }
            _previousState = State;
            State = state;

            switch (State)
            {
                case MonitorMappingState.Loading:
                    // This run's own token: Start and Dispose replace or clear the field.
                    var cancellationToken = _cancellationTokenSource.Token;
                    try
                    {
                        // Only the tracker data load receives the token; the stored setup lookup
                        // runs to completion once started.
                        _cachedEyeTrackerData = await _loadEyeTrackerDataHelper.LoadEyeTrackerData(EyeTrackerUri, cancellationToken);
                        _monitorMapping = await _displaySetupResultStore.TryGetDisplaySetupForEyeTrackerAndMonitor(EyeTrackerUri, PhysicalMonitorInstanceId);
                    }
                    catch (TaskCanceledException)
                    {
                        this.LogInfo("Load eye tracker data task was cancelled before even started");
                        // Leaves the state at Loading and skips the transition log; the next Start
                        // resets it through Idle.
                        break; // Quit task as we had a cancel
                    }

                    // After the awaits, a Stop, a new Start or Dispose may have cancelled this run;
                    // returning here keeps a stale load from moving the view model into Mapping or
                    // Error.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    // A null load result goes to Error with _previousState at Loading, which Retry
                    // turns back into a load.
                    if (_cachedEyeTrackerData == null)
                    {
                        GoToState(MonitorMappingState.Error);
                    }
                    else 
                    {
                        StartMapping();
                    }
                    // The nested GoToState has already updated both fields by now, so this logs
                    // Loading to Mapping or Loading to Error.
                    this.LogDebug(String.Format(CultureInfo.CurrentCulture,"MonitorMappingViewModel: Move from state {0} to {1}", _previousState, State));
                    break;

                case MonitorMappingState.Mapping:
                    InitScreenPlaneSetupViewModel();
                    this.LogDebug(String.Format(CultureInfo.CurrentCulture,"MonitorMappingViewModel: Move from state {0} to {1}", _previousState, State));
                    break;

                case MonitorMappingState.SavingConfiguration:
                    // Stays false when the save is cancelled, so cancellation is treated like a
                    // failed save unless the state check below filters it out.
                    var result = false;
                    try
                    {
                        // Reads the field's current token rather than one captured at entry.
                        result = await _displaySetupResultStore.TryStoreDisplaySetup(_monitorMapping, _cancellationTokenSource.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        this.LogInfo("Save configuration task was cancelled before even started");
                    }

                    // Don't do anything if task gets cancelled
                    if (State == MonitorMappingState.SavingConfiguration)
                    {
                        if (result)
                        {
                            RaiseCompleted(MappingResult.Success);
                        }
                        else
                        {
                            this.LogWarning("MonitorMappingViewModel: Failed to save configuration");
                            GoToState(MonitorMappingState.Error);
                        }
                    }
                    break;
                default:
                    this.LogDebug(String.Format(CultureInfo.CurrentCulture,"MonitorMappingViewModel: Move from state {0} to {1}", _previousState, State));
                    break;
            }
        }

        private void StartMapping()
        {
            // The warning is raised first, and mapping starts regardless of the answer, which
            // arrives later through the callback.
            CheckResolutionAndWarnIfNotNative();

            GoToState(MonitorMappingState.Mapping);
        }

        private void CheckResolutionAndWarnIfNotNative()
        {
            if (_virtualScreen.MonitorHasRecommendedAspectRatio(PhysicalMonitorInstanceId))
            {
                return;
            }
            this.LogInfo(String.Format(CultureInfo.InvariantCulture,"MonitorMappingViewModel: Monitor {0} doesn't have recommendedAspectRatio and user is asked to open display settings to fix.",PhysicalMonitorInstanceId));

            var messageBoxArgs = MessageBoxEventArgsFactory.CreateYesNoMessageBoxEventArgs(
                LanguageResources.StandardMapping_MessageBody_WarningNotRecommendedAspectRatio,
                LanguageResources.StandardMapping_MessageHeading_WarningNotRecommendedAspectRatio,
                MessageBoxImage.Warning, 
                x =>
                {    
                    // Only Yes opens display settings and reports Aborted. Any other answer leaves
                    // mapping running, and State is not changed here either way.
                    if (x == MessageBoxResult.Yes)
                    {
                        MonitorMappingHelper.OpenDisplaySettings();
                        RaiseCompleted(MappingResult.Aborted);
                    }
                });
            // With no subscriber no warning is shown and mapping goes ahead.
            if (ShowMessageBox != null)
            {
                ShowMessageBox(this, messageBoxArgs);
            }
        }

        private void InitScreenPlaneSetupViewModel()
        {
            var eyeTrackerSpecification = _cachedEyeTrackerData.EyeTrackerSpecifications;
            if (eyeTrackerSpecification == null)
            {
                // Reports Error to the host while State stays at Mapping.
                this.LogError("MonitorMappingViewModel: Could not estimate a moving line screen plane setup, eye tracker model " + _cachedEyeTrackerData.ModelName + " is not supported");
                RaiseCompleted(MappingResult.Error);
                return;
            }

            // The ratio decides the line layout below. For example, 800 over 400 gives 2, so the
            // line is not on the side, while 400 over 400 gives 1, so LineIsOnSide is true.
            ScreenPlaneSetupViewModel.EyeTrackerToLineWidthProportion = eyeTrackerSpecification.TotalWidth / eyeTrackerSpecification.EyeTrackerWidth;
            // Tells the setup view whether adjacent displays exist to switch to.
            ScreenPlaneSetupViewModel.HasNextDisplay = _virtualScreen.GetNextDisplayDevice(PhysicalMonitorInstanceId) != null;
            ScreenPlaneSetupViewModel.HasPreviousDisplay = _virtualScreen.GetPreviousDisplayDevice(PhysicalMonitorInstanceId) != null;

            // The factory receives the stored mapping, or null, alongside the cached tracker data;
            // a null result means no setup could be estimated.
            var movingLinesScreenPlaneSetup = _movingLinesScreenPlaneSetupFactory.CreateMovingLinesScreenPlaneSetup(
                PhysicalMonitorInstanceId, _cachedEyeTrackerData, _monitorMapping);
            if (movingLinesScreenPlaneSetup == null)
            {
                this.LogError("MonitorMappingViewModel: Could not estimate a moving line screen plane setup, failed to start mapping");
                RaiseCompleted(MappingResult.Error);
                return;
            }

            ScreenPlaneSetupViewModel.MovingLinesScreenPlaneSetup = movingLinesScreenPlaneSetup;
            ScreenPlaneSetupViewModel.LineIsOnSide = ScreenPlaneSetupViewModel.EyeTrackerToLineWidthProportion <= 1;

            // A model found by name wins; otherwise the fallback is chosen from the line layout,
            // so LineIsOnSide must be set first.
            var optionalDisplayedEyeTrackerModel = EyeTrackerSpecification.EyeTrackerModelToDisplayForModelName(_cachedEyeTrackerData.ModelName);
            if (!optionalDisplayedEyeTrackerModel.HasValue)
            {
                optionalDisplayedEyeTrackerModel = EyeTrackerSpecification.EyeTrackerModelToDisplayFallback(ScreenPlaneSetupViewModel.LineIsOnSide);
            }
            ScreenPlaneSetupViewModel.DisplayedEyeTrackerModel = optionalDisplayedEyeTrackerModel.Value;
        }

        private void OnMappingCompleted(object sender, EventArgs eventArgs)
        {
            // Completions arriving outside Mapping, such as after Stop, are logged and dropped.
            if (State != MonitorMappingState.Mapping)
            {
                this.LogWarning("MonitorMappingViewModel: Received Screen Plane setup completed when not in mapping state");
                return;
            }

            // Unsubscribing means a second Completed from the same run is not processed; Start
            // re-subscribes.
            ScreenPlaneSetupViewModel.Completed -= OnMappingCompleted;

            // Check monitor size is not 0
            var monitorSizeMillimeters = ScreenPlaneSetupViewModel.MovingLinesScreenPlaneSetup.MonitorSizeMillimeters;
            // A width or height of exactly 0.0 means the size was not estimated; the run reports
            // Error and nothing is saved.
            if (monitorSizeMillimeters.Width.Equals(0.0) || monitorSizeMillimeters.Height.Equals(0.0))
            {
                this.LogWarning("Failed to estimate monitor size");
                RaiseCompleted(MappingResult.Error);
                return;
            }
            
            // The url comes from the cached tracker data rather than the EyeTrackerUri property.
            _monitorMapping = new EyeTrackerToMonitorMapping(
                _cachedEyeTrackerData.EyeTrackerUrl,
                PhysicalMonitorInstanceId,
                ScreenPlaneSetupViewModel.MovingLinesScreenPlaneSetup.MonitorSizeMillimeters,
                ScreenPlaneSetupViewModel.MovingLinesScreenPlaneSetup.ExternalOffsetMillimeters);
            
            GoToState(MonitorMappingState.SavingConfiguration); // Try save result
        }

        /// <summary>
        /// Does not change State. With no subscriber the result is dropped.
        /// </summary>
        private void RaiseCompleted(MappingResult result)
        {
            if (Completed != null)
            {
                Completed(this, new GenericEventArgs<MappingResult>(result));
            }
        }
    }
}
