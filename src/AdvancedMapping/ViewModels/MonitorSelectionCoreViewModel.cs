/*
 * Holds the list of display devices offered for monitor selection and tracks which one is
 * selected. The selection is the current item of the default collection view over an observable
 * collection. Every change of that current item becomes a PropertyChanged for
 * SelectedDisplayDevice and a SelectedDisplayDeviceChanged event. RefreshDevices reloads the list
 * and aspect ratio from a virtual screen, and SelectDisplayDevice moves the selection by device
 * instance id.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Data;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.DisplayHandling;

namespace Tobii.EyeX.Configuration.AdvancedMapping.ViewModels
{
    public class MonitorSelectionCoreViewModel : PropertyChangedBase
    {
        #region Private Fields
        private readonly ObservableCollection<DisplayDeviceViewInfo> _displayDevices;
        private readonly ICollectionView _displayDevicesView;
        private double _virtualScreenAspectRatio;
        #endregion

        #region Constructors
        public MonitorSelectionCoreViewModel()
        {
            _displayDevices = new ObservableCollection<DisplayDeviceViewInfo>();
            // GetDefaultView returns the shared view for this collection, so bindings to
            // DisplayDevices see the same current item that serves as the selection.
            _displayDevicesView = CollectionViewSource.GetDefaultView(_displayDevices);
            _displayDevicesView.CurrentChanged += HandleDisplayDevicesViewCurrentChanged;

            // About 1.78 until RefreshDevices copies the real ratio from the virtual screen.
            _virtualScreenAspectRatio = 16.0 / 9.0;
        }
        #endregion

        #region Events
        public event EventHandler SelectedDisplayDeviceChanged;
        #endregion

        #region Properties
        public ICollectionView DisplayDevices
        {
            get { return _displayDevicesView; }
        }

        public double VirtualScreenAspectRatio
        {
            get
            {
                return _virtualScreenAspectRatio;
            }
            set
            {
                if (_virtualScreenAspectRatio != value)
                {
                    _virtualScreenAspectRatio = value;
                    NotifyPropertyChanged(() => VirtualScreenAspectRatio);
                }
            }
        }

        public DisplayDeviceViewInfo SelectedDisplayDevice
        {
            // Null when the view has no current item, for example after SelectDisplayDevice finds
            // no match.
            get { return (DisplayDeviceViewInfo)_displayDevicesView.CurrentItem; }
        }
        #endregion

        #region Public Methods
        public void AddDisplayDevice(DisplayDeviceViewInfo displayDevice)
        {
            _displayDevices.Add(displayDevice);
        }

        public void SelectDisplayDevice(string displayDeviceId)
        {
            // Linear search: the first device whose instance id equals the given id becomes
            // current, and later duplicates are ignored.
            foreach (var device in _displayDevices)
            {
                if (device.DisplayDeviceInstanceId.Equals(displayDeviceId))
                {
                    _displayDevicesView.MoveCurrentTo(device);
                    return;
                }
            }

            // No match clears the selection. If nothing was selected before, the event is raised
            // directly, so listeners still learn that the id matched nothing even when the view
            // reports no change.
            object currentItem = _displayDevicesView.CurrentItem;
            _displayDevicesView.MoveCurrentTo(null);
            if (currentItem == null)
            {
                RaiseSelectedDisplayDeviceChanged();
            }
        }

        public void RefreshDevices(IVirtualScreen virtualScreen)
        {
            try
            {
                // The handler is detached while the list is cleared and refilled, so intermediate
                // changes of the current item raise no selection events. The finally block
                // reattaches it even if reading the virtual screen throws.
                _displayDevicesView.CurrentChanged -= HandleDisplayDevicesViewCurrentChanged;

                ClearAllDisplayDevices();

                VirtualScreenAspectRatio = virtualScreen.AspectRatio;

                foreach (var displayDeviceInfo in virtualScreen.NormalizedDisplayDeviceViewInfo)
                {
                    AddDisplayDevice(displayDeviceInfo);
                }
            }
            finally
            {
                _displayDevicesView.CurrentChanged += HandleDisplayDevicesViewCurrentChanged;
            }
        }
        #endregion

        #region Dispose
        protected override void Dispose(bool disposeManaged)
        {
            if (disposeManaged)
            {
                _displayDevicesView.CurrentChanged -= HandleDisplayDevicesViewCurrentChanged;
            }
        }
        #endregion

        #region Private Methods
        private void ClearAllDisplayDevices()
        {
            _displayDevices.Clear();
        }

        private void RaiseSelectedDisplayDeviceChanged()
        {
            var handler = SelectedDisplayDeviceChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Forwards each current-item change of the view both to bindings and to
        /// SelectedDisplayDeviceChanged listeners.
        /// </summary>
        private void HandleDisplayDevicesViewCurrentChanged(object sender, EventArgs eventArgs)
        {
            NotifyPropertyChanged(() => SelectedDisplayDevice);
            RaiseSelectedDisplayDeviceChanged();
        }
        #endregion
    }
}
