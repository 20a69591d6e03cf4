// Stand-in for the device maker's older engine client, which cannot be had: the connection state.
namespace Tobii.EyeX.Client
{
    /// <summary>
    /// The state of the connection between the client and the engine.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }
}
