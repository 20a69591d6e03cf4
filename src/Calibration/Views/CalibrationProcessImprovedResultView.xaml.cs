/*
 * Code-behind that forwards the Cancel and Improve button clicks to a
 * CalibrationProcessImprovedResultViewModel. With any other DataContext the as-cast gives null,
 * and the click throws.
 */
using System.Windows.Controls;
using Tobii.EyeX.Configuration.Calibration.ViewModels;

namespace Tobii.EyeX.Configuration.Calibration.Views
{
    public partial class CalibrationProcessImprovedResultView : UserControl
    {
        public CalibrationProcessImprovedResultView()
        {
            InitializeComponent();
        }

        private void ButtonCancel_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            (DataContext as CalibrationProcessImprovedResultViewModel).Cancel();
        }

        private void ButtonImprove_OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            (DataContext as CalibrationProcessImprovedResultViewModel).Improve();
        }
    }
}
