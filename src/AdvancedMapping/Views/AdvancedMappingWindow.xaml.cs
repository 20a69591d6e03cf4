/*
 * Window that closes itself when its AdvancedMappingViewModel reports Completed, and stops the
 * mapping if the user closes the window first. The Completed subscription is made each time
 * DataContext changes to such a model.
 */
using System.ComponentModel;
using System.Windows;
using Tobii.EyeX.Configuration.AdvancedMapping.ViewModels;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.DisplayHandling;

namespace Tobii.EyeX.Configuration.AdvancedMapping.Views
{
    /// <summary>
    /// Interaction logic for AdvancedMappingWindow.xaml
    /// </summary>
    public partial class AdvancedMappingWindow
    {
        public AdvancedMappingWindow()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            Closing += OnClosing;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var model = DataContext as AdvancedMappingViewModel;

            if (model != null)
            {
                model.Completed += ModelOnCompleted;
            }
        }

        private void ModelOnCompleted(object sender, GenericEventArgs<MappingResult> genericEventArgs)
        {
            // A finished mapping is not stopped: OnClosing, which unsubscribes and stops the
            // mapping, is only for a window closed before the mapping ends.
            ((AdvancedMappingViewModel)sender).Completed -= ModelOnCompleted;
            // The handler is detached before Close, so this Close does not run OnClosing.
            Closing -= OnClosing;
            Close();
        }

        private void OnClosing(object sender, CancelEventArgs cancelEventArgs)
        {
            var model = DataContext as AdvancedMappingViewModel;

            if (model != null)
            {
                // Unsubscribing before StopMapping means any later Completed from this model no
                // longer reaches the window.
                model.Completed -= ModelOnCompleted;
                model.StopMapping();
            }
        }
    }
}
