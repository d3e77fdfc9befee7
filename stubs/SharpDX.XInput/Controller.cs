// Stands in for the SharpDX.XInput gamepad package (Windows only, not served): a pad that reports
// not connected until a caller hands it a state with SetState.
using System;
using System.Collections.Concurrent;

namespace SharpDX.XInput
{
    /// <summary>
    /// State lives in a static map shared by all Controllers; the real SharpDX has no SetState and
    /// has more UserIndex values than One.
    /// </summary>
    public enum UserIndex
    {
        One = 0
    }

    [Flags]
    public enum GamepadButtonFlags : ushort
    {
        DPadUp = 0x0001,
        DPadDown = 0x0002,
        DPadLeft = 0x0004,
        DPadRight = 0x0008,
        Start = 0x0010,
        Back = 0x0020,
        LeftThumb = 0x0040,
        RightThumb = 0x0080,
        LeftShoulder = 0x0100,
        RightShoulder = 0x0200,
        A = 0x1000,
        B = 0x2000,
        X = 0x4000,
        Y = 0x8000
    }

    public struct Gamepad
    {
        public GamepadButtonFlags Buttons;
        public byte LeftTrigger, RightTrigger;
        public short LeftThumbX, LeftThumbY, RightThumbX, RightThumbY;
    }

    public struct State
    {
        public Gamepad Gamepad;
    }

    public class Controller
    {
        private static readonly ConcurrentDictionary<UserIndex, State> States = new();
        private readonly UserIndex _index;

        public Controller(UserIndex index)
        {
            _index = index;
        }

        public static void SetState(UserIndex index, State state) => States[index] = state;

        public bool IsConnected => States.ContainsKey(_index);

        public State GetState() => States.TryGetValue(_index, out var state) ? state : default;
    }
}
