using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace DraleRel.adplay
{
    internal sealed partial class AdViewContainer
    {
        // MRAID features the container does not offer (its "supports" are all false and the
        // placement is an interstitial): each request is refused.
        public Task<bool> playHTML5VideoAsync(string selector) => Task.FromResult(false);
        public Task<bool> expandAsync(ExpandProperties properties) => Task.FromResult(false);
        public Task<bool> resizeAsync(ResizeProperties properties) => Task.FromResult(false);
        public Task<bool> storePictureAsync(string url) => Task.FromResult(false);
        public Task<bool> createCalendarEventAsync() => Task.FromResult(false);

        /// <summary>Undoes the constructor and drops the views; called on the UI thread when the ad is over.</summary>
        public void Dispose()
        {
            Page.Unloaded -= MainView_Unloaded;
            rootGrid.Tapped -= RootGrid_Tapped;
            netManager.RequestComplete -= NetManager_RequestComplete;
            SystemNavigationManager.GetForCurrentView().BackRequested -= Uwp_BackPressed;
            InstanceManager.Environment[ns].Resuming -= AdViewContainer_Resuming;
            InstanceManager.Environment[ns].Suspending -= AdViewContainer_Suspending;
            Window.Current.CoreWindow.Activated -= CoreWindow_Activated;
            foreach (var input in keyInputs)
            {
                input.onKeyEvent -= Handle_KeyInput;
                input.Dispose();
            }
            keyInputs.Clear();
            foreach (var tag in viewControllers.Keys.Where(t => viewControllers[t] != null).ToList())
                removeViewController(tag).GetAwaiter().GetResult();
            adStatistics?.Dispose();
            adContext?.APIMediator.Dispose();
        }
    }

    partial class XboxInput
    {
        public void Dispose()
        {
            if (xboxInputCheckTimer == null) return;
            xboxInputCheckTimer.Stop();
            xboxInputCheckTimer.Tick -= processXboxInput;
            xboxInputCheckTimer = null;
        }
    }

    /// <summary>The codes XboxInput hands on in KeyInputEvent.</summary>
    static class KeyCode
    {
        public const int a = KeyInputEvent.ENTER;
        public const int b = KeyInputEvent.BACK;
        public const int n = KeyInputEvent.NEXT;
        public const int p = KeyInputEvent.PREVIOUS;
    }
}

namespace DraleRel.bridge
{
    abstract partial class WebViewBridge
    {
        /// <summary>Lets go of the web view: its events no longer reach this bridge.</summary>
        public virtual void Dispose()
        {
            if (webView != null)
            {
                webView.ScriptNotify -= WebView_ScriptNotify;
                webView.SizeChanged -= WebView_SizeChanged;
                webView.ContentLoading -= WebView_ContentLoading;
                webView.DOMContentLoaded -= WebView_DOMContentLoaded;
                webView.NavigationCompleted -= WebView_NavigationCompleted;
                webView.NavigationStarting -= WebView_NavigationStarting;
                webView = null;
            }
            if (adContext?.APIMediator.JSInterface == this as DraleRel.adplay.IJSCommandInterface) adContext.APIMediator.JSInterface = null;
        }
    }
}
