/*
 * A profile creation window that, when the Windows session locks, cancels its NewProfileViewModel
 * if one is bound and then closes itself; the static session-switch subscription is dropped on
 * Closed.
 */
namespace Tobii.EyeX.Configuration.Calibration.Views
{
    using System.Windows;
    using Microsoft.Win32;
    using ViewModels;

    public partial class CreateNewProfileWindow : Window
    {
        public CreateNewProfileWindow()
        {
            InitializeComponent();
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            Closed += (sender, args) => SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            var sessionSwitchReason = e.Reason;
            if(sessionSwitchReason == SessionSwitchReason.SessionLock)
            {
                var viewModel = this.DataContext as NewProfileViewModel;
                if(viewModel != null)
                {
                    viewModel.Cancel();
                }

                // Closes even when there is no view model to cancel.
                Close();
            }
        }
    }
}
