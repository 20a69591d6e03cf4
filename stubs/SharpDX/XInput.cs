// Stand-in for SharpDX.XInput (namespace SharpDX.XInput), which the package registry does not serve; no controller is ever connected.
namespace SharpDX.XInput
{
    using System;

    /// <summary>The four controller slots of XInput.</summary>
    public enum UserIndex
    {
        One = 0,
        Two = 1,
        Three = 2,
        Four = 3,
        Any = 255
    }

    /// <summary>The buttons of a gamepad, as bits.</summary>
    [Flags]
    public enum GamepadButtonFlags : short
    {
        None = 0,
        DPadUp = 1,
        DPadDown = 2,
        DPadLeft = 4,
        DPadRight = 8,
        Start = 16,
        Back = 32,
        LeftThumb = 64,
        RightThumb = 128,
        LeftShoulder = 256,
        RightShoulder = 512,
        A = 4096,
        B = 8192,
        X = 16384,
        Y = -32768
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
    ///     A controller slot. Here no controller is ever connected, so reading its state fails as it does
    ///     for an empty slot.
    /// </summary>
    public class Controller
    {
        private readonly UserIndex _userIndex;

        public Controller(UserIndex userIndex)
        {
            _userIndex = userIndex;
        }

        public bool IsConnected => false;

        public State GetState()
        {
            throw new InvalidOperationException("No controller is connected at user index " + _userIndex + ".");
        }
    }
}
