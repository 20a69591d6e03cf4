// Stand-in for the device maker's interaction engine client, which cannot be had.
namespace Tobii.Interaction.Client
{
    using System;

    /// <summary>
    /// The state of the connection between the client and the engine.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }

    /// <summary>
    /// Raised when the connection state changes.
    /// </summary>
    public class ConnectionStateChangedEventArgs : EventArgs
    {
        public ConnectionStateChangedEventArgs(ConnectionState state)
        {
            State = state;
        }

        public ConnectionState State { get; }
    }
}
