/*
 * Code-behind for the failed result screen: the try-again and cancel buttons call the matching
 * methods of the CalibrationProcessFailedResultViewModel held in the DataContext.
 */
namespace Tobii.EyeX.Configuration.Calibration.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using ViewModels;

    public partial class CalibrationProcessFailedResultView : UserControl
    {
        public CalibrationProcessFailedResultView()
        {
            InitializeComponent();
        }

        private void ButtontryAgain_OnClick(object sender, RoutedEventArgs e)
        {
            (this.DataContext as CalibrationProcessFailedResultViewModel).TryAgain();
        }

        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            (this.DataContext as CalibrationProcessFailedResultViewModel).Cancel();
        }
    }
}
