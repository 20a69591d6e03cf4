// Stand-in for the device maker's .NET stream library, which cannot be had: the level of a log message.
namespace Tobii.StreamEngine.Net
{
    /// <summary>
    /// How much a message of the library matters.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug
    }
}
