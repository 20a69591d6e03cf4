/*
 * Empty view model deriving from PropertyChangedBase; ScreenPlaneSetupViewModel holds one per
 * line.
 */
using Tobii.EyeX.Configuration.Common;

namespace Tobii.EyeX.Configuration.MonitorMapping.ViewModels
{
    public class DisplaySetupLineHandleViewModel : PropertyChangedBase
    {
    }
}
