/*
 * Code-behind whose one command handler passes this control to DisplayMonitorIdentity on the
 * SelectMonitorPageModel in DataContext. Nothing happens when DataContext holds any other value.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Tobii.EyeX.Client;
using Tobii.EyeX.Configuration.AdvancedMapping.ViewModels;

namespace Tobii.EyeX.Configuration.AdvancedMapping.Views
{
    using Tobii.EyeX.Configuration.TetConfig;

    /// <summary>
    /// Interaction logic for SelectDisplayMonitorControl.xaml
    /// </summary>
    public sealed partial class SelectDisplayMonitorControl : UserControl
    {
        public SelectDisplayMonitorControl()
        {
            InitializeComponent();
        }

        private void IdentifyMonitor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var model = DataContext as SelectMonitorPageModel;
            if (model != null)
            {
                model.DisplayMonitorIdentity(this);
            }
        }
    }
}
