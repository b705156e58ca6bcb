// Stand-in for Windows.UI.Xaml.Window.Activated, which the TelvoVan banner follows for the impression check.
using Windows.UI.Core;

namespace Windows.UI.Xaml
{
    public delegate void WindowActivatedEventHandler(object sender, WindowActivatedEventArgs e);

    public sealed partial class Window
    {
        private WindowActivatedEventHandler activated;
        private bool followsCoreWindow;

        /// <summary>Raised as the core window is activated or deactivated (Activate, the host's SetActivated).</summary>
        public event WindowActivatedEventHandler Activated
        {
            add
            {
                if (!followsCoreWindow) CoreWindow.Activated += (sender, e) => activated?.Invoke(this, e);
                followsCoreWindow = true;
                activated += value;
            }
            remove => activated -= value;
        }
    }
}
