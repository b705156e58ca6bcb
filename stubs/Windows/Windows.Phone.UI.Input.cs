// Stand-in for Windows.Phone.UI.Input (the mobile extension's hardware Back button); SystemNavigationManager.PressBack
// presses it.
using System;

namespace Windows.Phone.UI.Input
{
    public sealed partial class BackPressedEventArgs
    {
        public bool Handled { get; set; }
    }

    public static partial class HardwareButtons
    {
        public static event EventHandler<BackPressedEventArgs> BackPressed;

        internal static bool PressBack()
        {
            var e = new BackPressedEventArgs();
            BackPressed?.Invoke(null, e);
            return e.Handled;
        }
    }
}
