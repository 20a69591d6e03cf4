/*
 * Plays storyboards one after another and lets callers await the whole sequence. Each storyboard
 * is wrapped in an AwaitableAnimation, whose task completes on the storyboard's Completed event.
 * StartAsync begins one storyboard, awaits it, then moves to the next.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Animation;

namespace Tobii.EyeX.Configuration.Calibration.Views
{
    public class SerialAnimator
    {
        private readonly IEnumerable<Storyboard> _storyboards;

        public SerialAnimator(IEnumerable<Storyboard> storyboards)
        {
            _storyboards = storyboards;
        }

        public SerialAnimator(Storyboard storyboard)
            : this(new[] { storyboard })
        {
        }

        private class AwaitableAnimation
        {
            private readonly Storyboard _storyboard;
            private readonly TaskCompletionSource<object> _source;

            public AwaitableAnimation(Storyboard storyboard)
            {
                _source = new TaskCompletionSource<object>();
                _storyboard = storyboard;
                _storyboard.Completed += Done;
            }

            public Task AnimateAsync()
            {
                _storyboard.Begin();
                return _source.Task;
            }

            private void Done(object sender, System.EventArgs args)
            {
                // The handler removes itself, so a later StartAsync can wrap the same storyboard
                // again without an old wrapper completing twice.
                _storyboard.Completed -= Done;
                _source.SetResult(null);
            }
        }

        public async Task StartAsync()
        {
            // Select is lazy, so each wrapper is created and subscribed just before its storyboard
            // begins, and every StartAsync call wraps the storyboards anew.
            var storyboards = _storyboards.Select(s => new AwaitableAnimation(s));
            foreach (var awaitableStoryboard in storyboards)
            {
                await awaitableStoryboard.AnimateAsync();
            }
        }
    }
}
