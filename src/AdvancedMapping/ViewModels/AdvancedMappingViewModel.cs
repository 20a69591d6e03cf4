/*
 * Drives the advanced display mapping wizard. It first loads eye tracker data through the loading
 * page model and caches it. It then hands that data to the page flow and runs the flow. The three
 * other page models are built in the constructor and passed to AdvancedMappingPageFlow.Create, and
 * the flow's CurrentPageChanged and Done events become property notifications and a Completed
 * event. Completed carries Success when the flow finishes, Aborted from StopMapping, or FatalError
 * when the tracker's display area cannot be written. Once loaded, the data stays cached, so later
 * Run calls skip loading and go straight to the flow.
 */
using System;
using System.Linq.Expressions;
using Tobii.Common.Logging;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.Presentation;
using Tobii.EyeX.Configuration.Common.Settings;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Configuration.EyeTrackerConnection;
using Tobii.EyeX.Config;

namespace Tobii.EyeX.Configuration.AdvancedMapping.ViewModels
{
    public class AdvancedMappingViewModel : PropertyChangedBase
    {
        #region Private Fields

        private const PageType StartPage = PageType.SelectMonitor;

        private readonly ISettingsStore _settingsStore;
        private readonly IMachine _machine;
        private readonly IDialog _dialog;

        private readonly AdvancedMappingPageFlow _pageFlow;

        private AdvancedMappingPageModel _advancedMappingPageModel;
        private SelectMonitorPageModel _selectMonitorPageModel;
        private SaveConfigurationPageModel _saveConfigurationsPageModel;
        private LoadingPageModel _loadingPageModel;

        /// <summary>
        /// Set while a load is in progress and read by Run to drop repeat requests; only
        /// LoadingPageModelOnDone clears it. Marked volatile so reads see the latest written value
        /// across threads.
        /// </summary>
        private volatile bool _loading;
        #endregion

        #region Constructors
        public AdvancedMappingViewModel(
            IMachine machine,
            IConfigurationProvider configurationProvider,
            ISettingsStore settingsStore,
            IDialog dialog,
            IInvoker invoker)
        {
            if (machine == null)
            {
                throw new ArgumentNullException("machine");
            }

            if (settingsStore == null)
            {
                throw new ArgumentNullException("settingsStore");
            }

            if (dialog == null)
            {
                throw new ArgumentNullException("dialog");
            }

            if (invoker == null)
            {
                throw new InvalidOperationException("invoker");
            }

            _machine = machine;
            _settingsStore = settingsStore;
            _dialog = dialog;

            _loadingPageModel = new LoadingPageModel(_machine);

            _advancedMappingPageModel = new AdvancedMappingPageModel(
                _machine.TetConfigNativeMethods,
                _settingsStore);
            _selectMonitorPageModel = new SelectMonitorPageModel(
                configurationProvider,
                _machine.VirtualScreen,
                _dialog);
            _saveConfigurationsPageModel = new SaveConfigurationPageModel(_machine, configurationProvider, invoker);

            // Only the mapping, monitor selection and save page models go into the flow; the
            // loading page model stays outside it and runs first, from Run.
            _pageFlow = AdvancedMappingPageFlow.Create(
                _machine,
                _advancedMappingPageModel,
                _selectMonitorPageModel,
                _saveConfigurationsPageModel);
            // Subscribed once for the lifetime of the view model, so the same flow instance and
            // handlers serve every Run call.
            _pageFlow.CurrentPageChanged += CurrentPageChangedHandler;
            _pageFlow.Done += PageFlowDoneHandler;
        }
        #endregion

        #region Events
        public event EventHandler<GenericEventArgs<MappingResult>> Completed;
        #endregion

        #region Properties
        public int CurrentPageIndex
        {
            // Turns the flow's page enum into a zero-based index by subtracting one, so a page
            // whose underlying value is 1 gives index 0; CurrentPageChangedHandler raises the
            // change notification for it.
            get { return (int)_pageFlow.CurrentPage - 1; }
        }

        public AdvancedMappingPageFlow PageFlow
        {
            get { return _pageFlow; }
        }

        public bool Loading
        {
            get
            {
                return _loading;
            }
            set
            {
                // Notifies only on a real change, so setting the same value twice raises no
                // PropertyChanged.
                if (_loading != value)
                {
                    _loading = value;
                    NotifyPropertyChanged(() => Loading);
                }
            }
        }

        public bool IsNavigationBarVisible
        {
            get
            {
                // Derived from the current page, so it has no backing field and is re-notified
                // from CurrentPageChangedHandler.
                return PageFlow.CurrentPage == PageType.SelectMonitor;
            }
        }


        public LoadingPageModel LoadingPageModel
        {
            get
            {
                return _loadingPageModel;
            }
        }

        public SelectMonitorPageModel SelectMonitorPageModel
        {
            get
            {
                return _selectMonitorPageModel;
            }
        }

        public AdvancedMappingPageModel AdvancedMappingPageModel
        {
            get
            {
                return _advancedMappingPageModel;
            }
        }

        public SaveConfigurationPageModel SaveConfigurationPageModel
        {
            get
            {
                return _saveConfigurationsPageModel;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// The loading page model raises Done only when data arrived, so the data cached here is
        /// not null.
        /// </summary>
        private void LoadingPageModelOnDone(object sender, EventArgs eventArgs)
        {
            Loading = false;

            // Unhooked before running the flow so a later load does not stack a second
            // subscription.
            _loadingPageModel.Done -= LoadingPageModelOnDone;
            // Cached so later Run calls skip loading entirely.
            _cachedEyeTrackerData = _loadingPageModel.EyeTrackerData;
            InitAndRunPageFlow();
        }

        #endregion

        #region Public Methods

        public void Run()
        {
            // Three cases: with no data and a load running it returns at once; with no data and
            // nothing running it starts a load whose Done leads to the flow; with cached data it
            // runs the flow directly.
            if (_cachedEyeTrackerData == null)
            {
                if (_loading)
                {
                    return;
                }

                Loading = true;

                // Subscribed just before starting the load and removed again in
                // LoadingPageModelOnDone.
                _loadingPageModel.Done += LoadingPageModelOnDone;
                _loadingPageModel.Run();
            }
            else
            {
                InitAndRunPageFlow();
            }
        }

        public void StopMapping()
        {
            // Only reports Aborted to Completed listeners; the page flow itself is not stopped or
            // closed here.
            RaiseCompleted(MappingResult.Aborted);
        }


        #endregion

        #region Private Methods

        private void RaiseCompleted(MappingResult result)
        {
            // Copies the delegate first so an unsubscribe between the null check and the call
            // cannot leave a null handler.
            var handler = Completed;
            if (handler != null)
            {
                handler(this, new GenericEventArgs<MappingResult>(result));
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Unhooks the page change and done handlers before disposing the flow so no notification
        /// reaches a disposed view model.
        /// </summary>
        protected override void Dispose(bool disposeManaged)
        {
            if (disposeManaged)
            {
                if (_pageFlow != null)
                {
                    _pageFlow.CurrentPageChanged -= CurrentPageChangedHandler;
                    _pageFlow.Done -= PageFlowDoneHandler;
                    _pageFlow.Dispose();
                }

                // Each page model is set to null after disposal so a second Dispose call skips it.
                if (_loadingPageModel != null)
                {
                    _loadingPageModel.Dispose();
                    _loadingPageModel = null;
                }

                if (_advancedMappingPageModel != null)
                {
                    _advancedMappingPageModel.Dispose();
                    _advancedMappingPageModel = null;
                }

                if (_selectMonitorPageModel != null)
                {
                    _selectMonitorPageModel.Dispose();
                    _selectMonitorPageModel = null;
                }

                if (_saveConfigurationsPageModel != null)
                {
                    _saveConfigurationsPageModel.Dispose();
                    _saveConfigurationsPageModel = null;
                }
            }
        }

        #endregion
        /// <summary>
        /// Null until the first successful load; once set, nothing in this class clears it.
        /// </summary>
        private CachedEyeTrackerData _cachedEyeTrackerData;

        private void InitAndRunPageFlow()
        {
            // Preconditions are checked in order: data present, model specifications known,
            // display area writable. The first two throw; the third ends with FatalError.
            if (_cachedEyeTrackerData == null)
            {
                throw new InvalidOperationException("SetupDisplayViewModel : Can not run setup eyetracker page without eyetracker data!");
            }

            if (_cachedEyeTrackerData.EyeTrackerSpecifications == null)
            {
                throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.CurrentCulture, "SetupDisplayViewModel: Selected eye tracker model ({0}) is not supported by Tobii EyeX Installer", _cachedEyeTrackerData.ModelName));
            }

            // Reports FatalError when the display area cannot be written; the flow is not run.
            if (!_cachedEyeTrackerData.IsXConfigWritable)
            {
                _dialog.ShowOk("The display area of your eye tracker is not configurable!", "Setup Display Area Error", "OK", MessageBoxIcon.Error);
                this.LogError("AdvancedMappingViewModel: Can not perform advanced mapping if IsXConfigWritable is false");
                RaiseCompleted(MappingResult.FatalError);
                return;
            }

            // Assigned before Run so the flow's pages start with the loaded tracker data.
            _pageFlow.EyeTrackerData = _cachedEyeTrackerData;
            _pageFlow.Run();
        }

        /// <summary>
        /// Subscribed once, in the constructor, so each finished flow raises Completed once.
        /// </summary>
        private void PageFlowDoneHandler(object sender, EventArgs e)
        {
            RaiseCompleted(MappingResult.Success);
        }

        private void CurrentPageChangedHandler(object sender, EventArgs e)
        {
            // Both properties are computed from the flow's current page, so each page change must
            // re-notify both.
            NotifyPropertyChanged(() => CurrentPageIndex);
            NotifyPropertyChanged(() => IsNavigationBarVisible);
        }
    }
}
