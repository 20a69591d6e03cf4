namespace Tobii.EyeX.Configuration.Common
{
    using System;

    /// <summary>
    /// Runs actions on the user interface's thread.
    /// </summary>
    public interface IInvoker
    {
        /// <summary>Queues the action and returns at once.</summary>
        void BeginInvoke(Action action);

        /// <summary>Runs the action and returns when it has run.</summary>
        void Invoke(Action action);
    }
}
