/*
 * Code-behind for a profile window: it keeps the window's CloseWindow subscription on whichever
 * NewProfileViewModel is the current DataContext, starts the view model on Loaded, and closes the
 * hosting window when asked to. Save disables the inputs while TryApply runs and restores them
 * only if it fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Tobii.EyeX.Configuration.Calibration.ViewModels;
using Tobii.EyeX.Configuration.Extensions;

namespace Tobii.EyeX.Configuration.Calibration.Views
{
    public partial class NewProfileView : UserControl
    {
        public NewProfileView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // Moves the handler from the old view model to the new one, so only the current one
            // can close the window.
            DataContextChanged += (sender, args) =>
            {
                if (args.OldValue != null)
                {
                    ((NewProfileViewModel)args.OldValue).CloseWindow -= ViewModelOnCloseWindow;
                }
                if (args.NewValue != null)
                {
                    ((NewProfileViewModel)args.NewValue).CloseWindow += ViewModelOnCloseWindow;
                }
            };
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            (DataContext as NewProfileViewModel)?.Start();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            if (DataContext is NewProfileViewModel viewModel)
            {
                // Inputs are disabled first to block a second save, and they stay disabled when
                // TryApply succeeds.
                SaveButton.IsEnabled = false;
                ProfileInfo.IsEnabled = false;
                if (!viewModel.TryApply())
                {
                    SaveButton.IsEnabled = true;
                    ProfileInfo.IsEnabled = true;
                }
            }
        }

        private void ViewModelOnCloseWindow(object sender, EventArgs e)
        {
            if (DataContext is NewProfileViewModel viewModel)
            {
                // Detached before closing so the view model no longer holds this handler.
                viewModel.CloseWindow -= ViewModelOnCloseWindow;
            }
            // Does nothing when the view is not hosted in a window.
            Window.GetWindow(this)?.Close();
        }
    }
}
