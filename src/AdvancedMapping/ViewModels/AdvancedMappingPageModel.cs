/*
 * Drives the display-mapping page of a wizard. Run loads the stored mapping for the cached eye
 * tracker and the chosen monitor, then creates a tool view model seeded with that mapping's
 * parameters and waits for the tool's Done event. The Done handler builds a new
 * AdvancedMonitorMapping from the tool's display area and parameters plus the monitor's
 * orientation, stores it in Mapping, and raises this page's own Done. CachedEyeTrackerData and
 * PhysicalMonitorInstanceId must be set before Run.
 */
using System;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.DisplayHandling;
using Tobii.EyeX.Configuration.Common.Settings;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Configuration.EyeTrackerConnection;

namespace Tobii.EyeX.Configuration.AdvancedMapping.ViewModels
{
    using Tobii.EyeX.Configuration.TetConfig;

    public class AdvancedMappingPageModel : PropertyChangedBase, IPageModel
    {
        private readonly ITetConfigNativeMethods _nativeMethods;
        private AdvancedMonitorMapping _eyeTrackerToMonitorMapping;
        private readonly ISettingsStore _settingsStore;
        public event EventHandler Done;
        private AdvancedMappingToolViewModel _viewModel;
        /// <summary>
        /// Carries the tool's last used file path from one Run to the next. It stays empty until a
        /// tool has finished once, and then the tool falls back to its own default.
        /// </summary>
        private string _defaultFilePath = String.Empty;

        public AdvancedMappingPageModel(ITetConfigNativeMethods nativeMethods, ISettingsStore settingsStore)
        {
            if (nativeMethods == null)
            {
                throw new ArgumentNullException("nativeMethods");
            }

            _nativeMethods = nativeMethods;
            _settingsStore = settingsStore;
        }

        public bool IsEyeTrackerMappedToMonitor
        {
            get { return _eyeTrackerToMonitorMapping != null; }
        }

        public EyeX.Config.PhysicalMonitorInstanceId PhysicalMonitorInstanceId { get; set; }

        public CachedEyeTrackerData CachedEyeTrackerData { get; set; }

        public AdvancedMappingToolViewModel AdvancedMappingToolViewModel
        {
            get { return _viewModel; }

            private set
            {
                if (value != _viewModel)
                {
                    _viewModel = value;
                    NotifyPropertyChanged(() => AdvancedMappingToolViewModel);
                }
            }
        }

        public AdvancedMonitorMapping Mapping
        {
            get { return _eyeTrackerToMonitorMapping; }
            set
            {
                _eyeTrackerToMonitorMapping = value;
                // Only IsEyeTrackerMappedToMonitor is announced, because it is derived from
                // whether this field is non-null.
                NotifyPropertyChanged(() => IsEyeTrackerMappedToMonitor);
            }

        }

        /// <summary>
        /// The accessors keep no handlers, so subscribers to these two events are never called.
        /// </summary>
        public event EventHandler<GenericEventArgs<bool>> IsNextEnabledChanged { add { } remove { } }
        public event EventHandler<GenericEventArgs<bool>> IsBackEnabledChanged { add { } remove { } }

        public PageType PageType
        {
            get { return PageType.DisplayMapping; }
        }

        public void Run()
        {
            if (CachedEyeTrackerData == null)
            {
                throw new InvalidOperationException("EyeTrackerUrl must be set before executing Run().");
            }

            if (PhysicalMonitorInstanceId == null)
            {
                throw new InvalidOperationException("SelectedPhysicalMonitorInstanceId must be set before executing Run().");
            }

            // The `as` cast yields null when nothing is stored or when the stored mapping is of
            // another kind. In both cases the tool below starts with empty parameters.
            Mapping = EyeTrackerToMonitorMapping.Load(_settingsStore, _nativeMethods, CachedEyeTrackerData.EyeTrackerUrl, PhysicalMonitorInstanceId, CachedEyeTrackerData.IsXConfigWritable) as AdvancedMonitorMapping;

            var parameters = Mapping != null ? Mapping.Parameters : AdvancedMappingParameters.Empty;
            AdvancedMappingToolViewModel = new AdvancedMappingToolViewModel(parameters, _defaultFilePath);
            // Each Run creates a fresh tool, and each tool gets its own subscription to this
            // handler.
            AdvancedMappingToolViewModel.Done += AdvancedMappingToolViewModelOnDone;
        }

        public bool Close()
        {
            return true;
        }

        private void AdvancedMappingToolViewModelOnDone(object sender, EventArgs eventArgs)
        {
            _defaultFilePath = AdvancedMappingToolViewModel.DefaultFilePath;
            // DisplayArea is set only by the tool's CalculateDisplayArea, which the tool control
            // calls just before Close raises Done.
            var displayArea = AdvancedMappingToolViewModel.DisplayArea;
            // Orientation comes from the monitor's current bounds, not from the stored mapping.
            var orientation = new AspectRatio(_nativeMethods.GetDisplayDeviceBounds(PhysicalMonitorInstanceId)).Orientation;
            Mapping = new AdvancedMonitorMapping(
                CachedEyeTrackerData.EyeTrackerUrl,
                PhysicalMonitorInstanceId,
                displayArea,
                AdvancedMappingToolViewModel.Parameters,
                orientation);
            RaiseDone();
        }
        
        private void RaiseDone()
        {
            // Copying the delegate first means a handler removed between the check and the call
            // cannot cause a null invocation.
            var handler = Done;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
