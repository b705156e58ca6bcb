using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Valrerex.AdSdk
{
    /// <summary>
    /// The half of CrossPromotionDialog that the XAML compiler generates from CrossPromotionDialog.xaml: the named
    /// field and InitializeComponent, which also hooks the web view's NavigationCompleted and ScriptNotify handlers.
    /// </summary>
    internal sealed partial class CrossPromotionDialog
    {
        private WebView mWebView;

        private void InitializeComponent()
        {
            Application.LoadComponent(this, new Uri("ms-appx:///Valrerex.AdSdk/CrossPromotionDialog.xaml"));
        }
    }
}
