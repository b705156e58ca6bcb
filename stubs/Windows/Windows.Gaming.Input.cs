// Stand-in for Windows.Gaming.Input of the Windows Runtime: no gamepad is connected.
using System;
using System.Collections.Generic;

namespace Windows.Gaming.Input
{
    [Flags]
    public enum GamepadButtons : uint
    {
        None = 0, Menu = 1, View = 2, A = 4, B = 8, X = 16, Y = 32, DPadUp = 64, DPadDown = 128, DPadLeft = 256, DPadRight = 512,
        LeftShoulder = 1024, RightShoulder = 2048, LeftThumbstick = 4096, RightThumbstick = 8192,
    }

    public partial struct GamepadReading
    {
        public GamepadButtons Buttons;
        public double LeftThumbstickX;
        public double LeftThumbstickY;
    }

    public sealed partial class Gamepad
    {
        private Gamepad() { }

        public static IReadOnlyList<Gamepad> Gamepads { get; } = new Gamepad[0];

        /// <summary>
        /// Always an all-zero reading; Windows returns the pad's current buttons and sticks.
        /// </summary>
        public GamepadReading GetCurrentReading() => default;
    }
}
