/*
 * Code-behind for a draggable line handle that swaps its line colour between two resource brushes
 * on mouse enter and leave.
 */
using System.Windows.Input;
using System.Windows.Media;

namespace Tobii.EyeX.Configuration.MonitorMapping.Views
{
    public partial class DisplaySetupLineHandleView
    {
        public DisplaySetupLineHandleView()
        {
            InitializeComponent();
        }

        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            CenterLine.Stroke = (SolidColorBrush)Resources["LineMouseOverColor"];
            // The arrowhead copies the centre line's brush, so both parts always share one colour.
            ArrowHead.Stroke = CenterLine.Stroke;
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            CenterLine.Stroke = (SolidColorBrush)Resources["LineMouseLeaveColor"];
            ArrowHead.Stroke = CenterLine.Stroke;
        }
    }
}
