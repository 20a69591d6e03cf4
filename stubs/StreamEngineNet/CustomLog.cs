// Stand-in for the device maker's .NET stream library, which cannot be had: the program's log sink.
namespace Tobii.StreamEngine.Net
{
    using System;

    /// <summary>
    /// Where the library writes its messages.
    /// </summary>
    public class CustomLog
    {
        public IntPtr LogContext { get; set; }

        public LogFunction LogCallback { get; set; }
    }
}
