/*
 * Drives one run of the standard eye tracker to monitor mapping as a small state machine. Start
 * checks that a monitor and a tracker URI are set, then either loads tracker data in the Loading
 * state or reuses data cached from an earlier run. Loaded data gets cradle offsets unless the
 * monitor is removable; the aspect ratio is then checked and the nested screen plane setup view
 * model is prepared in the Mapping state. When that view model reports completion, a mapping is
 * computed and saved in the SavingConfiguration state. Outcomes reach the owner through Completed,
 * the Show flags let the view follow the state, and one cancellation source per run lets Stop,
 * Start and Dispose abandon a pending load or save.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Tobii.Common.Logging;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.Localization;
using Tobii.EyeX.Configuration.Common.MessageBox;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Configuration.TetConfig;
using Tobii.EyeX.Config;
using Tobii.EyeX.Common.WindowsRegistry;
using Tobii.EyeX.Configuration.AbstractInterfaces;

namespace Tobii.EyeX.Configuration.StandardMapping.ViewModels
{
    /// <summary>
    /// View model that owns the mapping state and the nested ScreenPlaneSetupViewModel;
    /// PhysicalMonitorInstanceId and EyeTrackerUri must be set before Start is called.
    /// </summary>
    public class StandardMappingViewModel : PropertyChangedBase
    {
        #region Private fields

        private readonly IVirtualScreen _virtualScreen;

        private readonly ITetConfigNativeMethods _nativeMethods;
        private readonly IConfigurationProvider _configurationProvider;
        private readonly IEyeTrackerDataLoader _loadEyeTrackerDataHelper;
        private readonly ICradleOffsetProvider _cradleOffsetProvider;

        /// <summary>
        /// Set only when the screen plane setup completes, then handed to the save step; Start
        /// clears it so a new run never saves the mapping of an earlier one.
        /// </summary>
        private EyeTrackerToMonitorMapping _monitorMapping;
        private StandardMappingState _state;

        private readonly SaveConfigurationWorker _saveConfigurationWorker;
        /// <summary>
        /// The state left by the last GoToState call, which Retry returns to; writing State
        /// directly does not update it.
        /// </summary>
        private StandardMappingState _previousState;

        private readonly MovingLinesScreenPlaneSetupFactory _screenPlaneSetupFactory;
        /// <summary>
        /// Kept across Start calls: once tracker data is loaded, later runs skip Loading and reuse
        /// the same specifications, including any cradle offsets already written into them.
        /// </summary>
        private CachedEyeTrackerData _cachedEyeTrackerData;

        /// <summary>
        /// Replaced by each Start; Stop only cancels it, while Dispose cancels, disposes and clears
        /// it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        #endregion

        #region Events

        /// <summary>
        /// Raised with Success after a save, Aborted when the user chooses to open display
        /// settings, Error when the setup cannot be built, and FatalError when no mapping can be
        /// computed.
        /// </summary>
        public event EventHandler<GenericEventArgs<MappingResult>> Completed;
        public event EventHandler<MessageBoxEventArgs> ShowMessageBox;

        #endregion

        #region Construction

        public StandardMappingViewModel(IMachine machine, 
                                        IConfigurationProvider configurationProvider,
                                        IEyeTrackerDataLoader loadEyeTrackerDataHelper,
                                        ICradleOffsetProvider cradleOffsetProvider, bool showIntro)
        {
            _nativeMethods = machine.TetConfigNativeMethods;

            _virtualScreen = machine.VirtualScreen;
            _configurationProvider = configurationProvider;
            _loadEyeTrackerDataHelper = loadEyeTrackerDataHelper;
            _cradleOffsetProvider = cradleOffsetProvider;

            _screenPlaneSetupFactory = new MovingLinesScreenPlaneSetupFactory(machine.TetConfigNativeMethods);
            // The save worker persists tracker and monitor info using the connected tracker
            // factory, the native methods and the configuration provider.
            _saveConfigurationWorker = new SaveConfigurationWorker(machine.ConnectedEyeTrackerFactory, _nativeMethods, _configurationProvider);
            ScreenPlaneSetupViewModel = new ScreenPlaneSetupViewModel();
            ScreenPlaneSetupViewModel.ShowIntro = showIntro;
            // The handler is detached once a mapping finishes; Start attaches it again for the
            // next run.
            ScreenPlaneSetupViewModel.Completed += OnMappingCompleted;

            // Written through the property rather than GoToState, so the view flags are notified
            // and no state work runs.
            State = StandardMappingState.Idle;
        }

        #endregion

        #region Public properties

        public PhysicalMonitorInstanceId PhysicalMonitorInstanceId { get; set; }
        public PhysicalMonitorInstanceId PersistedMonitorInstanceId { get; set; }
        public Uri EyeTrackerUri { get; set; }

        #region Merely for visibility in XAML and triggering

        /// <summary>
        /// True in both Mapping and SavingConfiguration, so the mapping view stays visible while
        /// its result is being saved.
        /// </summary>
        public bool ShowMapping
        {
            get { return _state == StandardMappingState.Mapping || _state == StandardMappingState.SavingConfiguration; }
        }

        public bool ShowWaiting
        {
            get { return _state == StandardMappingState.Loading; }
        }

        public bool ShowError
        {
            get { return _state == StandardMappingState.Error; }
        }

        #endregion

        /// <summary>
        /// Read from SupportLinkHelper on every access and does not depend on any instance state.
        /// </summary>
        public static string SupportLink
        {
            get
            {
                return SupportLinkHelper.GetSupportLink();
            }
        }
        
        #endregion

        #region Private properties

        private StandardMappingState State
        {
            get { return _state; }
            set
            {
                // Returning on an unchanged value avoids raising the three notifications for
                // nothing.
                if (_state == value)
                {
                    return;
                }

                _state = value;

                NotifyPropertyChanged(() => ShowWaiting);
                NotifyPropertyChanged(() => ShowError);
                NotifyPropertyChanged(() => ShowMapping);
            }
        }

        public ScreenPlaneSetupViewModel ScreenPlaneSetupViewModel { get; private set; }

        #endregion

        #region Public functions

        /// <summary>
        /// Cancelling keeps a pending load or save from moving the state on when it returns; the
        /// source itself is disposed later by Start or Dispose.
        /// </summary>
        public void Stop()
        {
            this.LogInfo("EyePositioningViewModel: Stop");

            if (_cancellationTokenSource != null) _cancellationTokenSource.Cancel(false);
            
            State = StandardMappingState.Idle;
        }

        public void Start()
        {
            // A missing monitor id fails at once, before any handler, state or token is touched.
            if (PhysicalMonitorInstanceId == null)
            {
                throw new InvalidOperationException();
            }

            if (EyeTrackerUri == null)
            {
                throw new InvalidOperationException("Need to set EyeTrackerUri before starting mapping");
            }
            
            // Unsubscribing first keeps a repeated Start from attaching the handler twice.
            ScreenPlaneSetupViewModel.Completed -= OnMappingCompleted;
            ScreenPlaneSetupViewModel.Completed += OnMappingCompleted;

            // Reset directly so that the following GoToState(Loading) or GoToState(Mapping) is
            // never ignored as a repeat of the current state.
            State = StandardMappingState.Idle;

            _monitorMapping = null;

            // Cancelling old cancellation source (a load or save may still be pending), disposing
            // it and creating new one
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
            }
            _cancellationTokenSource = new CancellationTokenSource();

            // We don't have any cached eye tracker and need to load one
            if (_cachedEyeTrackerData == null)
            {
                GoToState(StandardMappingState.Loading);
            }
            else // Cached ET -> Ignore loading, go to mapping
            {
                StartMapping();
            }
        }

        /// <summary>
        /// Goes back to the state before the last change: a failed load entered Error from Loading,
        /// so the load is tried again; a failed save entered it from SavingConfiguration, so the
        /// same mapping is saved again.
        /// </summary>
        public void Retry()
        {
            GoToState(_previousState);
        }
        #endregion

        /// <summary>
        /// Detaches from and disposes the nested view model so its Completed event can no longer
        /// reach this instance.
        /// </summary>
        protected override void Dispose(bool disposeManaged)
        {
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

        #region Private functions -> State handling

        /// <summary>
        /// Moves to a new state and runs its work; a request for the current state is ignored,
        /// leaving _previousState untouched. Work in Loading and SavingConfiguration is awaited, so
        /// the caller gets control back at the first await.
        /// </summary>
        private async void GoToState(StandardMappingState state)
        {
            if (State == state)
            {
                this.LogInfo(string.Format(CultureInfo.CurrentCulture, "StandardMappingViewModel: Ignore GoToState {0} as already in that state", state));
                return;
            }

            _previousState = State;
            State = state;

            switch (State)
            {
                case StandardMappingState.Loading:
                    // This run's own token: Start and Dispose replace or clear the field.
                    var cancellationToken = _cancellationTokenSource.Token;
                    try
                    {
                        if (_cachedEyeTrackerData == null)
                        {
                            // Loads only when nothing is cached; the loader may also give null,
                            // which leads to Error below.
                            _cachedEyeTrackerData = await _loadEyeTrackerDataHelper.LoadEyeTrackerData(EyeTrackerUri, cancellationToken);
                        }

                        // Stop, a new Start or Dispose may have been called while loading, so the
                        // flow must not continue into mapping.
                        if (cancellationToken.IsCancellationRequested) return;

                        //We don't want to try and get a cradle offset if the set-up wizard could be run on the tracker's own screen. We handle that here.
                        if (_cachedEyeTrackerData != null && _cachedEyeTrackerData.EyeTrackerSpecifications != null &&
                            !_configurationProvider.MonitorIsRemovable(PhysicalMonitorInstanceId))
                        {
                            //get eye tracker offset from service factory reset
                            var cradleOffset = await _cradleOffsetProvider.GetCradleOffsets(cancellationToken);
                            if (cradleOffset != null)
                            {
                                // Only a present ExternalOffset replaces the loaded value;
                                // otherwise the specifications keep it.
                                if (cradleOffset.ExternalOffset.HasValue)
                                {
                                    _cachedEyeTrackerData.EyeTrackerSpecifications.ExternalOffset = cradleOffset.ExternalOffset.Value;
                                }
                            }
                            // The null-conditional also covers a null cradleOffset, so a missing
                            // result leaves the mounting angle as loaded.
                            if (cradleOffset?.MountingAngle != null)
                            {
                                _cachedEyeTrackerData.EyeTrackerSpecifications.MountingAngle = cradleOffset.MountingAngle;
                            }
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // A cancelled load ends here without entering Error; the state stays as
                        // Stop or the new Start left it.
                        this.LogInfo("Load eye tracker data task was cancelled before even started");
                        return;
                    }

                    // Catches cancellation that arrived while the cradle offsets were being
                    // fetched, after the check inside the try.
                    if (cancellationToken.IsCancellationRequested) return;

                    // A null result enters Error with Loading recorded as the previous state,
                    // which is what lets Retry load again.
                    if (_cachedEyeTrackerData == null)
                    {
                        GoToState(StandardMappingState.Error);
                    }
                    else
                    {
                        StartMapping();
                    }

                    break;
                case StandardMappingState.Mapping:

                    InitScreenPlaneSetupViewModel();
                    
                    break;
                case StandardMappingState.SavingConfiguration:

                    var result = false;
                    
                    try
                    {
                        // A cancelled save leaves result false and is handled by the state check
                        // below.
                        result = await _saveConfigurationWorker.TrySaveTrackerAndMonitorInfo(_cachedEyeTrackerData, PhysicalMonitorInstanceId, _monitorMapping, _cancellationTokenSource.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        this.LogInfo("Save configuration task was cancelled before even started");
                    }

                    // Stop, Start or Dispose may have changed the state during the save; the
                    // outcome is then dropped instead of raising Completed or entering Error.
                    if (State != StandardMappingState.SavingConfiguration)
                    {
                        return;
                    }

                    if (result)
                    {
                        RaiseCompleted(MappingResult.Success);
                        return;
                    }

                    this.LogWarning("StandardMappingViewModel: Failed to save configuration");
                    GoToState(StandardMappingState.Error);

                    return;
                case StandardMappingState.Idle:
                    break;
                case StandardMappingState.Error:
                    break;
                default:
                    break;
            }

            // Reached only by the cases that break; SavingConfiguration always returns before it.
            this.LogDebug(string.Format(CultureInfo.CurrentCulture, "StandardMappingViewModel: Move from state {0} to {1}", _previousState, State));
        }

        private void StartMapping()
        {
            // The warning does not hold mapping back: the state moves to Mapping once the event
            // returns, whatever the answer, and a Yes answer opens display settings and raises
            // Completed with Aborted.
            CheckResolutionAndWarnIfNotNative();
            GoToState(StandardMappingState.Mapping);
        }

        private void CheckResolutionAndWarnIfNotNative()
        {
            if (_virtualScreen.MonitorHasRecommendedAspectRatio(PhysicalMonitorInstanceId))
            {
                return;
            }

            this.LogInfo(string.Format(CultureInfo.InvariantCulture, "StandardMappingViewModel: Monitor {0} doesn't have recommendedAspectRatio and user is asked to open display settings to fix.", PhysicalMonitorInstanceId));

            var messageBoxEventArgs = MessageBoxEventArgsFactory.CreateYesNoMessageBoxEventArgs(LanguageResources.StandardMapping_MessageBody_WarningNotRecommendedAspectRatio,
                                                                                                LanguageResources.StandardMapping_MessageHeading_WarningNotRecommendedAspectRatio,
                                                                                                MessageBoxImage.Exclamation,
                                                                                                messageBoxResult =>
                                                                                                    {
                                                                                                        if (messageBoxResult == MessageBoxResult.Yes)
                                                                                                        {
                                                                                                            StandardMappingHelper.OpenDisplaySettings();

                                                                                                            RaiseCompleted(MappingResult.Aborted);
                                                                                                        }
                                                                                                    });

            // With no subscriber no question is asked and no callback runs, so mapping goes on as
            // if the answer were No.
            if (ShowMessageBox != null) ShowMessageBox(this, messageBoxEventArgs);
        }

        private void InitScreenPlaneSetupViewModel()
        {
            // Specifications may be null for a model the loader does not describe; mapping then
            // ends with Error instead of building a setup.
            var specifications = _cachedEyeTrackerData.EyeTrackerSpecifications;
            if (specifications == null)
            {
                this.LogError("StandardMappingViewModel: Could not estimate a moving line screen plane setup, eye tracker model " + _cachedEyeTrackerData.ModelName + " is not supported");
                RaiseCompleted(MappingResult.Error);
                return;
            }

            // For example TotalWidth 800 over EyeTrackerWidth 400 gives 2, so the line is not on
            // the side below; equal widths give 1, so it is.
            ScreenPlaneSetupViewModel.EyeTrackerToLineWidthProportion = specifications.TotalWidth / specifications.EyeTrackerWidth;
            // The next and previous display flags depend only on whether the virtual screen has a
            // neighbouring device for this monitor.
            ScreenPlaneSetupViewModel.HasNextDisplay = _virtualScreen.GetNextDisplayDevice(PhysicalMonitorInstanceId) != null;
            ScreenPlaneSetupViewModel.HasPreviousDisplay = _virtualScreen.GetPreviousDisplayDevice(PhysicalMonitorInstanceId) != null;

            var movingLinesScreenPlaneSetup = _screenPlaneSetupFactory.CreateMovingLinesScreenPlaneSetup(PhysicalMonitorInstanceId, _cachedEyeTrackerData);
            // A null setup ends the run with Error while the state stays Mapping.
            if (movingLinesScreenPlaneSetup == null)
            {
                this.LogError("StandardMappingViewModel: Could not estimate a moving line screen plane setup, failed to start mapping");
                RaiseCompleted(MappingResult.Error);
                return;
            }

            ScreenPlaneSetupViewModel.MovingLinesScreenPlaneSetup = movingLinesScreenPlaneSetup;
            // A proportion of at most 1 means the line is no wider than the tracker itself.
            ScreenPlaneSetupViewModel.LineIsOnSide = ScreenPlaneSetupViewModel.EyeTrackerToLineWidthProportion <= 1;
            // Known model names map to their own displayed model; others fall back on a choice
            // made from LineIsOnSide, and Value relies on that fallback giving a value.
            var eyeTrackerModelNameToDisplayForModelName = EyeTrackerSpecification.EyeTrackerModelToDisplayForModelName(_cachedEyeTrackerData.ModelName);
            if (!eyeTrackerModelNameToDisplayForModelName.HasValue)
            {
                eyeTrackerModelNameToDisplayForModelName = EyeTrackerSpecification.EyeTrackerModelToDisplayFallback(ScreenPlaneSetupViewModel.LineIsOnSide);
            }
            ScreenPlaneSetupViewModel.DisplayedEyeTrackerModel = eyeTrackerModelNameToDisplayForModelName.Value;
        }

        #endregion

        #region Private functions -> Event handling

        /// <summary>
        /// Ignores a completion that arrives outside Mapping, for example after Stop has set Idle.
        /// </summary>
        private void OnMappingCompleted(object sender, EventArgs eventArgs)
        {
            if (State != StandardMappingState.Mapping)
            {
                this.LogWarning("StandardMappingViewModel: Received Screen Plane setup completed when not in mapping state");
                return;
            }

            // Detached so a second completion of the same setup cannot compute and save again;
            // Start attaches it for the next run.
            ScreenPlaneSetupViewModel.Completed -= OnMappingCompleted;

            // The mapping is derived from the cached tracker data and the screen plane setup the
            // user finished.
            _monitorMapping = StandardMappingHelper.GetStandardMapping(_nativeMethods,
                                                                       PhysicalMonitorInstanceId,
                                                                       _cachedEyeTrackerData,
                                                                       ScreenPlaneSetupViewModel.MovingLinesScreenPlaneSetup);

            if (_monitorMapping == null)
            {
                // If this happens something very wrong occured during mapping
                this.LogError("StandardMappingViewModel: Failed to estimate a standard mapping");
                RaiseCompleted(MappingResult.FatalError);
                return;
            }

            // On a failed save, Retry can re-enter this state and save the same mapping again.
            GoToState(StandardMappingState.SavingConfiguration);
        }
        #endregion

        #region Private functions -> Raise events

        /// <summary>
        /// Only informs subscribers; the state is left as it is, so the owner decides whether to
        /// Stop, Retry or Start again.
        /// </summary>
        private void RaiseCompleted(MappingResult result)
        {
            if (Completed != null)
            {
                Completed(this, new GenericEventArgs<MappingResult>(result));
            }
        }

        #endregion
    }
}
