// Stand-in for Windows.System.VirtualKey, the keys the UI stand-ins' key events carry.
namespace Windows.System
{
    public enum VirtualKey
    {
        None = 0, Back = 8, Tab = 9, Enter = 13, Shift = 16, Control = 17, Menu = 18, Escape = 27, Space = 32,
        Left = 37, Up = 38, Right = 39, Down = 40, GamepadA = 195, GamepadB = 196, GamepadX = 197, GamepadY = 198,
        GamepadDPadUp = 203, GamepadDPadDown = 204, GamepadDPadLeft = 205, GamepadDPadRight = 206, GamepadMenu = 207, GamepadView = 208,
    }
}
