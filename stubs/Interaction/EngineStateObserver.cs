// Stand-in for the device maker's interaction engine client, which cannot be had.
namespace Tobii.Interaction
{
    using System;
    using Tobii.Interaction.Client;
    using Tobii.Interaction.Model;

    /// <summary>
    /// A state value as observed: invalid when the engine is not connected or has no such state.
    /// </summary>
    public class EngineStateValue<T>
    {
        internal EngineStateValue(bool isValid, T value)
        {
            IsValid = isValid;
            Value = value;
        }

        public bool IsValid { get; }

        public T Value { get; }
    }

    /// <summary>
    /// Observes one engine state.
    /// </summary>
    public interface IEngineStateObserver<T>
    {
        EngineStateValue<T> CurrentValue { get; }
    }

    /// <summary>
    /// Observes the engine state at a path; <see cref="CurrentValue"/> is the engine's value at the time
    /// it is read.
    /// </summary>
    public class EngineStateObserver<T> : IEngineStateObserver<T>
    {
        private readonly IContext _context;
        private readonly string _statePath;

        public EngineStateObserver(IContext context, string statePath)
        {
            _context = context;
            _statePath = statePath;
        }

        public EngineStateValue<T> CurrentValue
        {
            get
            {
                if (_context.ConnectionState != ConnectionState.Connected)
                {
                    return new EngineStateValue<T>(false, default(T));
                }

                try
                {
                    T value;
                    var isValid = _context.GetState(_statePath).TryGetStateValue(_statePath, out value);
                    return new EngineStateValue<T>(isValid, value);
                }
                catch (InvalidOperationException)
                {
                    // The connection was lost between the check and the read.
                    return new EngineStateValue<T>(false, default(T));
                }
            }
        }
    }
}
