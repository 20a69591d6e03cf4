// Stand-in for SharpDX.XInput (namespace SharpDX.XInput), which the package registry does not serve: a controller slot
// asks Windows' XInput (xinput1_4.dll) for its state; where that DLL is missing (not Windows), no controller is connected.
namespace SharpDX.XInput
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>The four controller slots of XInput.</summary>
    public enum UserIndex
    {
        One = 0,
        Two = 1,
        Three = 2,
        Four = 3
    }

    /// <summary>The buttons of a gamepad, as the bits XInput reports (the program reads only whether any is held).</summary>
    [Flags]
    public enum GamepadButtonFlags : short
    {
    }

    /// <summary>The buttons held on a gamepad.</summary>
    public struct Gamepad
    {
        public GamepadButtonFlags Buttons;
    }

    /// <summary>A controller's state; the packet number changes whenever the state does.</summary>
    public struct State
    {
        public int PacketNumber;
        public Gamepad Gamepad;
    }

    /// <summary>
    /// A controller slot. Reading the state of an empty slot fails.
    /// </summary>
    public class Controller
    {
        private const int Success = 0;

        private readonly UserIndex _userIndex;

        public Controller(UserIndex userIndex)
        {
            _userIndex = userIndex;
        }

        public bool IsConnected
        {
            get
            {
                try
                {
                    NativeState state;
                    return XInputGetState((int)_userIndex, out state) == Success;
                }
                catch (DllNotFoundException)
                {
                    return false;
                }
            }
        }

        public State GetState()
        {
            NativeState state;
            var error = XInputGetState((int)_userIndex, out state);
            if (error != Success)
            {
                throw new InvalidOperationException("No controller is connected at user index " + _userIndex + " (XInput error " + error + ").");
            }

            return new State { PacketNumber = state.PacketNumber, Gamepad = new Gamepad { Buttons = (GamepadButtonFlags)state.Buttons } };
        }

        /// <summary>Reads the state; false when the slot is empty.</summary>
        public bool GetState(out State state)
        {
            NativeState nativeState;
            var connected = XInputGetState((int)_userIndex, out nativeState) == Success;
            state = new State { PacketNumber = nativeState.PacketNumber, Gamepad = new Gamepad { Buttons = (GamepadButtonFlags)nativeState.Buttons } };
            return connected;
        }

        [DllImport("xinput1_4.dll")]
        private static extern int XInputGetState(int userIndex, out NativeState state);

        /// <summary>The state as XInput writes it: the packet number, the buttons, the triggers and the thumb sticks.</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeState
        {
            public int PacketNumber;
            public short Buttons;
            public byte LeftTrigger;
            public byte RightTrigger;
            public short LeftThumbX;
            public short LeftThumbY;
            public short RightThumbX;
            public short RightThumbY;
        }
    }
}
