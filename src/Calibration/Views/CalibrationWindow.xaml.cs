/*
 * A calibration window that closes itself when its CalibrationViewModel raises CloseWindow, and
 * that cancels and closes when the session locks while it is topmost. Its subscription to the view
 * model follows DataContext changes. The static session-switch handler is removed on Closed, so
 * the system event does not keep the window reachable. The list box handlers apply the template
 * early so that its border padding can be zeroed once the list box has loaded.
 */
namespace Tobii.EyeX.Configuration.Calibration.Views
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.Win32;
    using ViewModels;

    public partial class CalibrationWindow : Window
    {
        public CalibrationWindow()
        {
            ResourceDictionaryResolver.ResolveStyles();
            InitializeComponent();
            // Moves the CloseWindow subscription from the old view model to the new one; any
            // non-null DataContext is cast directly, so it must be a CalibrationViewModel.
            this.DataContextChanged += (sender, args) =>
                                       {
                                           if(args.OldValue != null)
                                           {
                                               ((CalibrationViewModel)args.OldValue).CloseWindow -= OnCloseWindow;
                                           }
                                           if(args.NewValue != null)
                                           {
                                               ((CalibrationViewModel)args.NewValue).CloseWindow += OnCloseWindow;
                                           }
                                       };

            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            Closed += (sender, args) => SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            var sessionSwitchReason = e.Reason;
            if(sessionSwitchReason == SessionSwitchReason.SessionLock)
            {
                // A lock is acted on only while the window is topmost; otherwise the window stays
                // open.
                if(Topmost)
                {
                    var viewModel = this.DataContext as CalibrationViewModel;
                    if(viewModel != null)
                    {
                        viewModel.Cancel();
                    }

                    Close();
                }
            }
        }

        private void ListBox_Loaded(object sender, RoutedEventArgs e)
        {
            var listbox = sender as ListBox;
            var bd = listbox.Template.FindName("Bd", listbox) as Border;

            if(bd != null)
                bd.Padding = new Thickness(0);
        }

        private void ListBox_Initialized(object sender, EventArgs e)
        {
            var listbox = sender as ListBox;
            // Applying the template here lets ListBox_Loaded find the Bd border inside it.
            listbox.ApplyTemplate();
        }

        private void OnCloseWindow(object sender, EventArgs args)
        {
            var viewModel = this.DataContext as CalibrationViewModel;
            if(viewModel != null)
            {
                // Unsubscribes before closing, so the view model no longer references this window.
                viewModel.CloseWindow -= OnCloseWindow;
            }

            this.Close();
        }
    }
}
