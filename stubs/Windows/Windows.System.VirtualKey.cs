// Stand-in for Windows.System.VirtualKey, the keys the UI stand-ins' key events carry.
namespace Windows.System
{
    public enum VirtualKey { None = 0, Enter = 13, Escape = 27, Space = 32, GamepadA = 195, GamepadB = 196 }
}
