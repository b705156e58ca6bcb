/*
 * Unsubscribes the bridge from each web view event it handles and drops the view. It then clears
 * the mediator's JSInterface if that is this bridge. A second call skips the view part, because
 * the field is already null.
 */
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
            // The comparison comes first so that an interface registered there after this bridge
            // is left in place.
            if (adContext?.APIMediator.JSInterface == this as DraleRel.adplay.IJSCommandInterface) adContext.APIMediator.JSInterface = null;
        }
    }
}
