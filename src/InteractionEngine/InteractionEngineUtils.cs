/*
 * Adapts the engine's callback-style asynchronous calls to Tasks. Each public method creates a
 * TaskCompletionSource, wraps it in an AsyncDataHandler that is passed to the engine call, and
 * returns the task. CompletionHandler later completes that task with the result code the engine
 * reports.
 */
using System;
using System.Threading.Tasks;
using Tobii.Interaction.Framework;
using Tobii.Interaction.Model;

namespace Tobii.EyeX.Configuration.InteractionEngine
{
    public static class InteractionEngineUtils
    {
        /// <summary>
        /// The caller's action must pass the supplied handler to an engine call, because nothing
        /// else completes the returned task.
        /// </summary>
        public static Task<ResultCode> InvokeAsyncInteractionEngineFunction(Action<AsyncDataHandler> action)
        {
            var taskCompletionSource = new TaskCompletionSource<ResultCode>();
            var completionHandler = new AsyncDataHandler(a => { CompletionHandler(a, taskCompletionSource); });
            action.Invoke(completionHandler);
            return taskCompletionSource.Task;
        }

        /// <summary>
        /// Callers such as the notifiers block on .Result, so the calling thread waits until the
        /// engine invokes the handler.
        /// </summary>
        public static Task<ResultCode> SetState<T>(this IContext context, string statePath, T value)
        {
            var taskCompletionSource = new TaskCompletionSource<ResultCode>();
            var completionHandler = new AsyncDataHandler(a => { CompletionHandler(a, taskCompletionSource); });
            context.SetStateAsync(statePath, value, completionHandler);
            return taskCompletionSource.Task;
        }

        /// <summary>
        /// Completes the task with the reported code, or with Ok when none can be read.
        /// TrySetResult keeps the first result if the callback fires again, instead of throwing.
        /// </summary>
        private static void CompletionHandler(IAsyncData asyncData, TaskCompletionSource<ResultCode> taskCompletionSource)
        {
            ResultCode resultCode;
            if (asyncData.TryGetResultCode(out resultCode))
            {
                if (resultCode != ResultCode.Ok)
                {
                    taskCompletionSource.TrySetResult(resultCode);
                }
                else
                {
                    taskCompletionSource.TrySetResult(ResultCode.Ok);
                }
            }
            else
            {
                taskCompletionSource.TrySetResult(ResultCode.Ok);
            }
        }
    }
}
