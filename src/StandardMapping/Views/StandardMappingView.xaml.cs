/*
 * Connects the view to a MonitorMappingViewModel found in its DataContext: on load it subscribes
 * to ShowMessageBox and calls Start, on unload it unsubscribes, and the retry handler forwards to
 * Retry. Each handler does nothing when the DataContext is not that type. Hyperlink clicks open
 * the link's URI through the shell and then close the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Tobii.EyeX.Common.Extensions;
using Tobii.EyeX.Configuration.Common.MessageBox;
using Tobii.EyeX.Configuration.StandardMapping.ViewModels;

namespace Tobii.EyeX.Configuration.StandardMapping.Views
{
    /// <summary>
    /// Interaction logic for StandardMappingView.xaml
    /// </summary>
    public partial class StandardMappingView
    {
        public StandardMappingView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Removes the subscription made in OnLoaded so a reloaded view does not keep stacking
        /// handlers.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var model = DataContext as MonitorMappingViewModel;
            if (model != null)
            {
                model.ShowMessageBox -= ModelOnShowMessageBox;
            }
        }

        /// <summary>
        /// Shows the model's message box with this view as the owner.
        /// </summary>
        private void ModelOnShowMessageBox(object sender, MessageBoxEventArgs messageBoxEventArgs)
        {
            MessageBoxPresenter.ShowMessageBox(this, messageBoxEventArgs);
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var model = DataContext as MonitorMappingViewModel;
            if (model != null)
            {
                model.ShowMessageBox += ModelOnShowMessageBox;
                model.Start();
            }
        }

        private void OnRetry(object sender, RoutedEventArgs e)
        {
            var model = DataContext as MonitorMappingViewModel;
            if (model != null)
            {
                model.Retry();
            }
        }

        /// <summary>
        /// Handled is set and the window closed only after Process.Start returns; if it throws,
        /// both steps are skipped and the window stays open.
        /// </summary>
        private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                e.Handled = true;
                Window.GetWindow(this)?.Close();
            }
            catch
            {
                // fail silently here.
            }
        }
    }
}
