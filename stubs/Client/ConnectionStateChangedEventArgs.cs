// Stand-in for the device maker's older engine client, which cannot be had: a connection change.
namespace Tobii.EyeX.Client
{
    using System;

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
