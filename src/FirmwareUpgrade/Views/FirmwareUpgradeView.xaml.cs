/*
 * Code-behind for a firmware upgrade window. Once the window is loaded, it starts the upgrade
 * through its FirmwareUpgradeViewModel. The Retry button calls Retry, and the Done button raises
 * Done for the owner to handle. It also clears Topmost while the Windows session is locked and
 * restores it on unlock if it had been set.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Tobii.EyeX.Configuration.FirmwareUpgrade.ViewModels;

namespace Tobii.EyeX.Configuration.FirmwareUpgrade.Views
{
    /// <summary>
    /// Interaction logic for FirmwareUpgradeView.xaml
    /// </summary>
    public partial class FirmwareUpgradeView
    {
        /// <summary>
        /// Null until the first lock; afterwards it holds the Topmost value captured at the most
        /// recent lock.
        /// </summary>
        private bool? _wasTopmostOnSessionLock;

        public FirmwareUpgradeView()
        {
            InitializeComponent();
            Loaded += OnLoaded;

            // The subscription to this static event is removed when the window closes, so the event
            // does not keep the window alive.
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            Closed += (sender, args) => SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case SessionSwitchReason.SessionLock:
                    // Remembered so that unlock restores Topmost only if the window had it before
                    // the lock.
                    _wasTopmostOnSessionLock = Topmost;
                    Topmost = false;
                    break;
                case SessionSwitchReason.SessionUnlock:
                    // An unlock with no earlier lock, or after a lock when Topmost was false,
                    // leaves Topmost unchanged.
                    if (_wasTopmostOnSessionLock.HasValue && _wasTopmostOnSessionLock.Value)
                    {
                        Topmost = true;
                    }
                    break;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // as yields null for a DataContext of any other type, and then no upgrade starts.
            var fwuViewModel = DataContext as FirmwareUpgradeViewModel;
            if (fwuViewModel != null)
            {
                fwuViewModel.Upgrade();
            }
        }

        public event EventHandler Done;

        private void RaiseDoneEvent()
        {
            EventHandler handler = Done;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void DoneButton_OnClick(object sender, RoutedEventArgs e)
        {
            RaiseDoneEvent();
        }

        private void RetryButton_OnClick(object sender, RoutedEventArgs e)
        {
            // A DataContext of another type makes this cast throw; the null check covers only a
            // null DataContext.
            var fwuViewModel = (FirmwareUpgradeViewModel)DataContext;
            if (fwuViewModel != null)
            {
                fwuViewModel.Retry();
            }
        }
    }
}
