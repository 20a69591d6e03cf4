/*
 * Code-behind that starts the AdvancedMappingViewModel in DataContext once the control loads and
 * stops it when the close command runs. A DataContext that is null or of another type is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Tobii.EyeX.Configuration.AdvancedMapping.ViewModels;

namespace Tobii.EyeX.Configuration.AdvancedMapping.Views
{
    /// <summary>
    ///     Interaction logic for AdvancedMappingView.xaml
    /// </summary>
    public partial class AdvancedMappingView : UserControl
    {
        public AdvancedMappingView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var model = DataContext as AdvancedMappingViewModel;
            if (model != null)
            {
                // WPF raises Loaded again whenever the control re-enters the visual tree, so Run
                // can be called more than once.
                model.Run();
            }
        }

        private void OnClose(object sender, ExecutedRoutedEventArgs e)
        {
            var model = DataContext as AdvancedMappingViewModel;
            if (model != null)
            {
                model.StopMapping();
            }
        }
    }
}
