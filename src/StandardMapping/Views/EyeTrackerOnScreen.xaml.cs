/*
 * Code-behind of a user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace Tobii.EyeX.Configuration.StandardMapping.Views
{
    public partial class EyeTrackerOnScreen : UserControl
    {
        public EyeTrackerOnScreen()
        {
            InitializeComponent();
        }
    }
}
