// Stand-in for the device maker's shared helper library, which cannot be had.
namespace Tobii.EyeX.Common.Interop
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The window functions of user32.dll that the program calls (Windows only).
    /// </summary>
    public class User32
    {
        public uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId)
        {
            return NativeGetWindowThreadProcessId(hWnd, out processId);
        }

        public IntPtr GetForegroundWindow()
        {
            return NativeGetForegroundWindow();
        }

        public bool SetForegroundWindow(IntPtr hWnd)
        {
            return NativeSetForegroundWindow(hWnd);
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint NativeGetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern IntPtr NativeGetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool NativeSetForegroundWindow(IntPtr hWnd);
    }
}
