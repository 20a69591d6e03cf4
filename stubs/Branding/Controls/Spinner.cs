// Stand-in for the device maker's branding controls, which cannot be had.
namespace Tobii.EyeX.Branding.Controls
{
    using System.Windows.Controls;

    /// <summary>
    /// The busy indicator of the branding; here a plain control with no look of its own.
    /// </summary>
    public class Spinner : Control
    {
    }
}
