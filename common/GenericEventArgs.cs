namespace Tobii.EyeX.Configuration.Common
{
    using System;

    /// <summary>
    /// Event arguments that carry one value.
    /// </summary>
    public class GenericEventArgs<T> : EventArgs
    {
        public GenericEventArgs(T argument)
        {
            Argument = argument;
        }

        public T Argument { get; }
    }
}
