/*
 * Declares an empty view model; ScreenPlaneSetupViewModel creates one for each of its two lines.
 */
using Tobii.EyeX.Configuration.Common;

namespace Tobii.EyeX.Configuration.StandardMapping.ViewModels
{
    public class DisplaySetupLineHandleViewModel : PropertyChangedBase
    {
    }
}
