/*
 * Lets a caller discard a task explicitly; Forget does nothing with it.
 */
using System.Threading.Tasks;

namespace Tobii.EyeX.Configuration.Extensions
{
    public static class EyeTrackerAwaitableExtensions
    {
        public static void Forget(this Task task)
        {
        }
    }
}
