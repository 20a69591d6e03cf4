// Stand-in for the device maker's .NET stream library, which cannot be had: the log sink's signature.
namespace Tobii.StreamEngine.Net
{
    using System;

    /// <summary>
    /// Receives one message of the library.
    /// </summary>
    public delegate void LogFunction(IntPtr logContext, LogLevel level, string text);
}
