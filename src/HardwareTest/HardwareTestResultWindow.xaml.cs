/*
 * Closes this window when its HardwareTestFlow data context raises CloseWindow. DataContextChanged
 * moves the subscription from the old context to the new one, and the close handler unsubscribes
 * before it closes the window.
 */
using System.Windows;

namespace Tobii.EyeX.Configuration.HardwareTest
{
    public partial class HardwareTestResultWindow : Window
    {
        public HardwareTestResultWindow()
        {
            InitializeComponent();

            DataContextChanged += (sender, args) =>
                                  {
                                      // A null old or new context is skipped. A context of any
                                      // other type makes the cast throw.
                                      if (args.OldValue != null)
                                      {
                                          ((ConfigurationFlows.HardwareTestFlow) args.OldValue).CloseWindow -=
                                              HardwareTestWindow_Close;
                                      }

                                      if (args.NewValue != null)
                                      {
                                          ((ConfigurationFlows.HardwareTestFlow) args.NewValue).CloseWindow +=
                                              HardwareTestWindow_Close;
                                      }
                                  };
        }

        private void HardwareTestWindow_Close(object sender, System.EventArgs e)
        {
            var viewModel = DataContext as ConfigurationFlows.HardwareTestFlow;
            if (viewModel != null)
            {
                viewModel.CloseWindow -= HardwareTestWindow_Close;
            }

            Close();
        }
    }
}
