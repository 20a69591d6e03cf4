namespace Tobii.EyeX.Configuration.EyePositioning
{
    using System;
    using System.Windows;
    using ConfigurationFlows;

    /// <summary>
    /// The window of the eye-positioning flow: its DataContext is the flow, which closes it
    /// through CloseWindow.
    /// </summary>
    public partial class EyePositioningWindow : Window
    {
        public EyePositioningWindow()
        {
            ResourceDictionaryResolver.ResolveStyles();
            InitializeComponent();
            // Moves the CloseWindow subscription from the old flow to the new one, so only the
            // current flow closes this window.
            DataContextChanged += (sender, args) =>
                                  {
                                      if (args.OldValue != null)
                                      {
                                          ((EyePositioningFlow)args.OldValue).CloseWindow -= OnCloseWindow;
                                      }

                                      if (args.NewValue != null)
                                      {
                                          ((EyePositioningFlow)args.NewValue).CloseWindow += OnCloseWindow;
                                      }
                                  };
        }

        private void OnCloseWindow(object sender, EventArgs e)
        {
            var flow = DataContext as EyePositioningFlow;
            if (flow != null)
            {
                // Unhook before closing so the flow does not keep a reference to the closed window.
                flow.CloseWindow -= OnCloseWindow;
            }

            Close();
        }
    }
}
