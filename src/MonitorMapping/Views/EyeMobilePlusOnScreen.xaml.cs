/*
 * Code-behind that only loads the XAML; CS1591 missing-documentation warnings are suppressed.
 */
#pragma warning disable 1591

namespace Tobii.EyeX.Configuration.MonitorMapping.Views
{
    public partial class EyeMobilePlusOnScreen
    {
        public EyeMobilePlusOnScreen()
        {
            InitializeComponent();
        }
    }
}

#pragma warning restore 1591
