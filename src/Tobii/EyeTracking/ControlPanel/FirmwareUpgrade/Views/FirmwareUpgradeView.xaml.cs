/*
 * Code-behind for a firmware upgrade view. Its Done button raises Done for listeners, and its
 * Retry button calls Retry on the FirmwareUpgradeViewModel in its DataContext. Nothing here starts
 * the upgrade itself.
 */
using System;
using System.Windows;
using Tobii.EyeX.Configuration.FirmwareUpgrade.ViewModels;

namespace Tobii.EyeTracking.ControlPanel.FirmwareUpgrade.Views
{
    /// <summary>
    /// Interaction logic for FirmwareUpgradeView.xaml
    /// </summary>
    public partial class FirmwareUpgradeView
    {
        public FirmwareUpgradeView()
        {
            InitializeComponent();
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
            // The cast throws if DataContext holds another type; a null DataContext simply skips
            // the call.
            var fwuViewModel = (FirmwareUpgradeViewModel)DataContext;
            if (fwuViewModel != null)
            {
                fwuViewModel.Retry();
            }
        }
    }
}
