/*
 * Hooks the view model's message-box requests to a presenter while the view is loaded, and starts
 * the view model on each load. It unhooks those requests on unload and forwards retry clicks to
 * the view model. Hyperlinks open in the system's default handler, after which the window closes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Tobii.EyeX.Configuration.Common.MessageBox;
using Tobii.EyeX.Configuration.MonitorMapping.ViewModels;

namespace Tobii.EyeX.Configuration.MonitorMapping.Views
{
    public partial class MonitorMappingView
    {
        public MonitorMappingView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Removing the handler here pairs with the subscription in OnLoaded, so a view that is
        /// loaded again still shows each message box only once.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var viewModel = DataContext as MonitorMappingViewModel;
            if (viewModel != null)
            {
                viewModel.ShowMessageBox -= ModelOnShowMessageBox;
            }
        }

        /// <summary>
        /// Relays every request the view model raises to the presenter, together with this view.
        /// </summary>
        private void ModelOnShowMessageBox(object sender, MessageBoxEventArgs messageBoxEventArgs)
        {
            MessageBoxPresenter.ShowMessageBox(this, messageBoxEventArgs);
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var viewModel = DataContext as MonitorMappingViewModel;
            if (viewModel != null)
            {
                viewModel.ShowMessageBox += ModelOnShowMessageBox;
                viewModel.Start();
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

        private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Handled is set and the window closed only when starting the process succeeds,
                // because a throw skips both lines.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                e.Handled = true;
                Window.GetWindow(this)?.Close();
            }
            catch
            { 
                // Most likely there is no browser installed
            }
        }
    }
}
