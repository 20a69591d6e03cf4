/*
 * Code-behind for the mapping tool control that routes its save, open and done commands to the
 * AdvancedMappingToolViewModel in DataContext. A null DataContext makes each handler do nothing,
 * while a DataContext of another type throws InvalidCastException at the cast.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Tobii.EyeX.Configuration.AdvancedMapping.ViewModels;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.Presentation;

namespace Tobii.EyeX.Configuration.AdvancedMapping.Views
{
    /// <summary>
    ///     Interaction logic for AdvancedMappingToolControl.xaml
    /// </summary>
    public partial class AdvancedMappingToolControl : UserControl
    {
        public AdvancedMappingToolControl()
        {
            InitializeComponent();
        }

        private void SaveToFile(object sender, ExecutedRoutedEventArgs e)
        {
            var viewModel = (AdvancedMappingToolViewModel)DataContext;
            if (viewModel != null)
            {
                try
                {
                    // Only InvalidOperationException from the dialog or the store is reported to
                    // the user; any other exception propagates.
                    viewModel.SaveParametersToFile(new SaveFileDialog());
                }
                catch (System.InvalidOperationException)
                {
                    CustomMessageBox.Show("Failed loading file, not a valid mapping parameter file!", "Advanced Monitor Mapping", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                }
            }
        }

        private void OpenFile(object sender, ExecutedRoutedEventArgs e)
        {
            var viewModel = (AdvancedMappingToolViewModel)DataContext;
            if (viewModel != null)
            {
                try
                {
                    // Works the same way as saving. If the store throws InvalidOperationException,
                    // the assignment to Parameters is skipped, so the old parameters stay and a
                    // message is shown.
                    viewModel.LoadParametersFromFile(new OpenFileDialog());
                }
                catch (System.InvalidOperationException)
                {
                    CustomMessageBox.Show("Failed loading file, not a valid mapping parameter file!", "Advanced Monitor Mapping", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                }
            }
        }

        private void DoneMapping(object sender, ExecutedRoutedEventArgs e)
        {
            var viewModel = (AdvancedMappingToolViewModel)DataContext;
            if (viewModel != null)
            {
                // CalculateDisplayArea must come first, because Close raises Done and the page
                // model's handler reads DisplayArea right away.
                viewModel.CalculateDisplayArea();
                viewModel.Close();
            }
        }
    }
}
