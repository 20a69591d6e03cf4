/*
 * Event arguments that carry a TaskCompletionSource, letting a handler complete the task with a
 * TOut result, plus an optional input Value.
 */
namespace Tobii.EyeX.Configuration.Calibration.ViewModels
{
    using System;

    /// <summary>
    /// Shorthand form with TOut fixed to object.
    /// </summary>
    public class CompletionEventArgs<TIn>: CompletionEventArgs<TIn, object>
    {
        public CompletionEventArgs(System.Threading.Tasks.TaskCompletionSource<object> taskCompletionSource)
            : base(taskCompletionSource)
        {
        }

        public CompletionEventArgs(System.Threading.Tasks.TaskCompletionSource<object> taskCompletionSource, TIn value)
            : base(taskCompletionSource, value)
        {
        }
    }

    public class CompletionEventArgs<TIn, TOut> : EventArgs
    {
        /// <summary>
        /// With this constructor, Value keeps its type's default.
        /// </summary>
        public CompletionEventArgs(System.Threading.Tasks.TaskCompletionSource<TOut> taskCompletionSource)
        {
            this.Source = taskCompletionSource;
        }

        public CompletionEventArgs(System.Threading.Tasks.TaskCompletionSource<TOut> taskCompletionSource, TIn value)
        {
            this.Source = taskCompletionSource;
            this.Value = value;
        }

        public TIn Value { get; private set; }

        public System.Threading.Tasks.TaskCompletionSource<TOut> Source { get; private set; }
    }
}
