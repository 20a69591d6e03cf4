/*
 * Page model for the wizard step where the user picks the display device, and from it the physical
 * monitor, that the eye tracker at EyeTrackerUri is mapped to. Run loads the stored monitor id
 * from configuration, rebuilds the device list in MonitorSelectionCore, preselects a matching
 * device and then follows display-settings changes. Each selection change in the core is turned
 * back into a physical monitor id and raises IsNextEnabledChanged. Close checks for a duplicated
 * display or an aspect-ratio mismatch, can open the Windows display settings, and decides whether
 * the wizard may move forward. EyeTrackerUri must be set before Run.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Tobii.EyeX.Common;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.Localization;
using Tobii.EyeX.Configuration.Common.Presentation;
using Tobii.EyeX.Configuration.Common.DisplayHandling;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Config;
using Tobii.Common.Logging;

namespace Tobii.EyeX.Configuration.AdvancedMapping.ViewModels
{
	public class SelectMonitorPageModel : PropertyChangedBase, IPageModel
	{
		private readonly IVirtualScreen _virtualScreen;
		private readonly IConfigurationProvider _configurationProvider;
	    private readonly MonitorSelectionCoreViewModel _monitorSelectionCore;
	    private readonly IDialog _dialog;

	    /// <summary>
	    /// Monitor id read from configuration, fetched once while null; it breaks ties when a
	    /// selected display device holds several monitors.
	    /// </summary>
	    private PhysicalMonitorInstanceId _persistedPhysicalMonitorInstanceId;
		/// <summary>
		/// Current choice, exposed through SelectedPhysicalMonitorInstanceId; null whenever the
		/// selected device cannot be narrowed to one monitor.
		/// </summary>
		private PhysicalMonitorInstanceId _selectedPhysicalMonitorInstanceId;

		private string _errorMessage;

		public SelectMonitorPageModel(IConfigurationProvider configurationProvider, IVirtualScreen virtualScreen, IDialog dialog)
		{
		    if (virtualScreen == null) throw new ArgumentNullException("virtualScreen");
            if (dialog == null) throw new ArgumentNullException("dialog");

			_configurationProvider = configurationProvider;
			_virtualScreen = virtualScreen;
		    _dialog = dialog;
			_monitorSelectionCore = new MonitorSelectionCoreViewModel();

            // Every selection change in the core, including those made by
            // HandleDisplaySettingsChanged, goes through HandleSelectedDisplayDeviceChanged to
            // update the monitor id.
            _monitorSelectionCore.SelectedDisplayDeviceChanged += HandleSelectedDisplayDeviceChanged;
        }

	    public event EventHandler<GenericEventArgs<bool>> IsNextEnabledChanged;

        /// <summary>
        /// Handlers are never stored, so this event never fires and this page never changes the
        /// Back button state.
        /// </summary>
        public event EventHandler<GenericEventArgs<bool>> IsBackEnabledChanged { add { } remove { } }

        public Uri EyeTrackerUri { get; set; }

        public PhysicalMonitorInstanceId SelectedPhysicalMonitorInstanceId
		{
			get { return _selectedPhysicalMonitorInstanceId; }
        }
        
		public string ErrorMessage
		{
			get { return _errorMessage; }
			set
			{
				_errorMessage = value;
				NotifyPropertyChanged(() => ErrorMessage);
			}
		}

	    /// <summary>
	    /// The value sent with IsNextEnabledChanged; it is true once any device is selected, even
	    /// if no monitor id could be resolved.
	    /// </summary>
	    public bool IsDisplayDeviceSelected
	    {
	        get { return MonitorSelectionCore.SelectedDisplayDevice != null; }
	    }

		public MonitorSelectionCoreViewModel MonitorSelectionCore {
			get { return _monitorSelectionCore; }
		}

        public PageType PageType
        {
            get { return PageType.SelectMonitor; }
        }

		public void Run()
		{
		    if (EyeTrackerUri == null)
		        throw new InvalidOperationException("EyeTrackerUrl must be set before running SetupEyeTrackerPageModel");

			// Initialize must run first because HandleDisplaySettingsChanged matches devices
			// against the selected id it seeds.
			Initialize();
			HandleDisplaySettingsChanged();
			// Subscribed after the first refresh; it stays subscribed until Close returns true or
			// the model is disposed.
			_virtualScreen.DisplaySettingsChanged += VirtualScreenOnDisplaySettingsChanged;
		}

        public bool Close()
	    {
	        bool shouldDisplaySettingsBeOpened = false;
	        bool shouldCloseForward = true;
            var selectedDisplayDevice = _virtualScreen.FindDisplayDevice(MonitorSelectionCore.SelectedDisplayDevice.DisplayDeviceInstanceId);

            // A duplicated device is only accepted when one of its monitors is the selected one; a
            // null device skips to the aspect-ratio check.
            if (selectedDisplayDevice != null && selectedDisplayDevice.IsDuplicated && !DuplicatedDisplayDeviceContainsSelectedMonitorId(selectedDisplayDevice))
	        {
	            var result = _dialog.ShowYesNoDialog(LanguageResources.StandardMapping_MessageBody_ErrorDuplicatedDisplay,
	                LanguageResources.StandardMapping_MessageHeading_ErrorDuplicatedDisplay, MessageBoxIcon.Error);

                shouldDisplaySettingsBeOpened =  result == MessageBoxResponse.Yes;
	            // For the duplicate error the page stays open whatever the answer, so the user
	            // must change settings or the selection.
	            shouldCloseForward = false;

	            this.LogInfo(String.Format(CultureInfo.InvariantCulture, "SelectMonitorPageModel performs page close action and the application finds selected display is duplicated."));
            }
	        else if (!SelectedMonitorHasRecommendedAspectRatio())
	        {
	            var messageBoxResult = _dialog.ShowYesNoDialog(LanguageResources.StandardMapping_MessageBody_WarningNotRecommendedAspectRatio,
	                LanguageResources.StandardMapping_MessageHeading_WarningNotRecommendedAspectRatio, MessageBoxIcon.Warning);

	            shouldDisplaySettingsBeOpened = messageBoxResult == MessageBoxResponse.Yes;
	            // Yes opens display settings and stays on the page; No accepts the mismatch and
	            // moves forward.
	            shouldCloseForward = messageBoxResult == MessageBoxResponse.No ;
                this.LogInfo(String.Format(CultureInfo.InvariantCulture, "SelectMonitorPageModel performs page close action and the application finds monitors doesn't have recommendedAspectRatio."));
            }

	        if (shouldDisplaySettingsBeOpened)
	        {
	            try
	            {
                    // Failures are logged and swallowed, so Close still returns its decision.
                    Process.Start("control.exe", "desk.cpl,Settings,@Settings");
                    this.LogInfo(String.Format(CultureInfo.InvariantCulture, "SelectMonitorPageModel performs page close action and the application is opening display settings."));
	            }
	            catch (Exception e)
	            {
                    this.LogError("SelectMonitorPageModel: Could not open Window's control panel display settings screen resolution page.", e);
	            }
	        }
            
            // Staying on the page keeps the subscription, so changes the user makes in the opened
            // settings panel refresh the selection.
            if (shouldCloseForward)
                _virtualScreen.DisplaySettingsChanged -= VirtualScreenOnDisplaySettingsChanged;

            return shouldCloseForward;
	    }

	    public void DisplayMonitorIdentity(Visual visual)
        {
            // Identification only works for the concrete VirtualScreen; other IVirtualScreen
            // implementations do nothing here.
            var virtualScreen = _virtualScreen as VirtualScreen;
            if (virtualScreen != null)
                virtualScreen.Identify(visual);
        }

        protected override void Dispose(bool disposeManaged)
	    {
	        if (disposeManaged)
	        {
	            _virtualScreen.DisplaySettingsChanged -= VirtualScreenOnDisplaySettingsChanged;
                _monitorSelectionCore.SelectedDisplayDeviceChanged -= HandleSelectedDisplayDeviceChanged;
                // The core is created in the constructor, so this model owns it and disposes it.
                _monitorSelectionCore.Dispose();
	        }
	    }

	    private void Initialize()
	    {
	        if (_persistedPhysicalMonitorInstanceId == null)
	        {
	            _persistedPhysicalMonitorInstanceId = _configurationProvider.GetMonitorInstanceId(EyeTrackerUri);
	        }

	        if (_selectedPhysicalMonitorInstanceId == null)
	        {
                this.LogInfo("SelectMonitorPageModel: Fetch displayMonitor from registry.");
                // The selection is only seeded when empty, so calling Run again keeps a monitor
                // already chosen.
                _selectedPhysicalMonitorInstanceId = _persistedPhysicalMonitorInstanceId;
                if (_selectedPhysicalMonitorInstanceId != null)
                {
                    this.LogInfo("SelectMonitorPageModel: Registered monitorInstanceId is " + _selectedPhysicalMonitorInstanceId.InstanceId);
                }
	            else
	            {
                    this.LogInfo("SelectMonitorModel: No monitorInstanceId information available in registry.");
	            }
	        }
	    }

	    private void VirtualScreenOnDisplaySettingsChanged(object sender, EventArgs eventArgs)
		{
			HandleDisplaySettingsChanged();
		}

	    private bool SelectedMonitorHasRecommendedAspectRatio()
	    {
	        var displayDeviceAspectRatio = MonitorSelectionCore.SelectedDisplayDevice.AspectRatio;
	        // Compares the device's current aspect ratio with the native ratio of the screen found
	        // for the selected monitor id, using IsSameIgnoreOrientation.
	        var monitorRecommendedAspectRatio = _virtualScreen.FindScreen(_selectedPhysicalMonitorInstanceId).NativeAspectRatio;
	        return displayDeviceAspectRatio.IsSameIgnoreOrientation(monitorRecommendedAspectRatio);
	    }
        
	    private bool DuplicatedDisplayDeviceContainsSelectedMonitorId(IDisplayDevice displayDevice)
	    {
	        if (displayDevice == null)
	            return false;

	        // SingleOrDefault throws InvalidOperationException if more than one monitor in the
	        // device matches the selected id.
	        var controlledDisplay = displayDevice.DisplayMonitors.SingleOrDefault(x => x.MonitorInstanceId.Equals(_selectedPhysicalMonitorInstanceId));

            return controlledDisplay != null;
	    }

	    private void HandleDisplaySettingsChanged()
	    {
            // Calls from a non-UI thread are reposted through the dispatcher and this call
            // returns; with no Application.Current the work runs on the calling thread.
            if (Application.Current != null && !Application.Current.CheckAccess())
	        {
                Application.Current.Dispatcher.BeginInvoke(new Action(HandleDisplaySettingsChanged));
	            return;
	        }

	        MonitorSelectionCore.RefreshDevices(_virtualScreen);

			// Choice order: the device holding the selected monitor, else the only system device
			// if exactly one exists, else no selection. With no selected id and two devices, the
			// selection is cleared.
			var match = _virtualScreen.FindDisplayDevice(_selectedPhysicalMonitorInstanceId);

	        if (match != null)
	        {
	            MonitorSelectionCore.SelectDisplayDevice(match.DisplayDeviceId);
	        }
	        else if (_virtualScreen.AllSystemDisplayDevices.Count() == 1)
	        {
                MonitorSelectionCore.SelectDisplayDevice(_virtualScreen.AllSystemDisplayDevices.First().DisplayDeviceId);
	        }
	        else
	        {
	            MonitorSelectionCore.SelectDisplayDevice(null);
	        }
	    }

		private void HandleSelectedDisplayDeviceChanged(object sender, EventArgs e)
		{
			// Cleared first so a device with no resolvable monitor leaves the id null rather than
			// stale.
			_selectedPhysicalMonitorInstanceId = null;

			if (MonitorSelectionCore.SelectedDisplayDevice != null)
			{
				var selectedDisplay = _virtualScreen.FindDisplayDevice(MonitorSelectionCore.SelectedDisplayDevice.DisplayDeviceInstanceId);
				if (selectedDisplay.DisplayMonitors.Count() == 1)
				{
					_selectedPhysicalMonitorInstanceId = selectedDisplay.DisplayMonitors.First().MonitorInstanceId;
				}
				else if (selectedDisplay.DisplayMonitors.Any(x => x.MonitorInstanceId.Equals(_persistedPhysicalMonitorInstanceId)))
				{
					_selectedPhysicalMonitorInstanceId = _persistedPhysicalMonitorInstanceId;
				}
			}

            RaiseIsNextEnabledChanged();
		}

	    private void RaiseIsNextEnabledChanged()
	    {
	        // Copied to a local so an unsubscribe between the null check and the call cannot leave
	        // a null handler.
	        var handler = IsNextEnabledChanged;
            if (handler != null) handler(this, new GenericEventArgs<bool>(IsDisplayDeviceSelected));

	    }
	}
}
