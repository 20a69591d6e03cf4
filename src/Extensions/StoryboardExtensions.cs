/*
 * Wraps a storyboard run in a Task that completes when the storyboard raises Completed, so callers
 * can await an animation.
 */
using System;
using System.Threading.Tasks;

using Tobii.EyeX.Common;

using System.Windows;
using System.Windows.Media.Animation;

namespace Tobii.EyeX.Configuration.Extensions
{
    public static class StoryboardExtensions
    {
        public static Task BeginAsync(this Storyboard storyboard, FrameworkElement element, bool controllable = false)
        {
            TaskCompletionSource<int> promise = new TaskCompletionSource<int>();
            EventHandler callback = null;

            // The handler removes itself before completing the task, so a later run of the same
            // storyboard does not call SetResult a second time, which would throw.
            callback = (sender, args) =>
            {
                UnSubscribeCallback();
                promise.SetResult(0);
            };

            // Subscribing before Begin means the handler is already in place when the storyboard
            // starts.
            storyboard.Completed += callback;

            void UnSubscribeCallback()
            {
                storyboard.Completed -= callback;
            }

            storyboard.Begin(element, controllable);

            return promise.Task;
        }
    }
}
