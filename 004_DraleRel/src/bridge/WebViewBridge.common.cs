/*
 * Bridges an ad bundle and a XAML WebView: create picks a concrete bridge from the ad's type
 * string, setWebView attaches the view's events to handlers that subclasses implement, and
 * LoadWebView reports readiness through the shared Ready task. The base NavigationCompleted
 * handler completes Ready with true the first time a navigation finishes. setWebView should be
 * called before the view navigates, because events raised earlier are not seen, and then
 * LoadWebView waits on Ready.
 */
using System;

using System.Threading.Tasks;

using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

using DraleRel.Utils;
using DraleRel.adplay;

namespace DraleRel.bridge
{
    abstract partial class WebViewBridge : IDisposable
    {
        protected IDiagnosticLog Log;
        protected AdBundle Ad;

        protected Windows.UI.Xaml.Controls.WebView webView;

        protected AdContext adContext;

        public TaskCompletionSource<bool> Ready { get; } = new TaskCompletionSource<bool>();

        /// <summary>
        /// Construct an instance of <c>WebViewBridge</c> without a corresponding <c>WebView</c> control.
        /// </summary>
        public WebViewBridge(AdContext adContext,AdBundle theAd)
        {
            this.adContext = adContext;
            // The logger comes from the environment entry keyed by the context's Namespace, the
            // same key the mediator was built with.
            this.Log = InstanceManager.Environment[adContext.Namespace].GetLogger<WebViewBridge>();
            this.Ad = theAd;
        }

        public static WebViewBridge create(AdContext adContext,AdBundle theAd)
        {
            WebViewBridge retVal = null;
            // Only two type strings get dedicated bridges; "zenteza_streaming", "zenteza_local"
            // and any other value, null included, fall to the legacy bridge, so
            // "third_party_mraid" yields ThirdPartyMraidWebViewBridge while an unknown "foo"
            // yields LegacyWebViewBridge.
            switch (theAd.AdType)
            {
                case "zenteza_mraid":
                    retVal = new ZentezaMraidWebViewBridge(adContext, theAd);
                    break;
                case "third_party_mraid":
                    retVal = new ThirdPartyMraidWebViewBridge(adContext, theAd);
                    break;
                case "zenteza_streaming":
                case "zenteza_local":
                default:
                    retVal = new LegacyWebViewBridge(adContext, theAd);
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// The base bridge does no work here and simply reports success.
        /// </summary>
        virtual public bool Pause()
        {
            return true;
        }

        virtual public bool ContinuePlay()
        {
            return true;
        }

        /// <summary>
        /// Helper function to associate a designated WebView container with an existing <c>WebViewBridge</c>.
        /// </summary>
        /// <param name="theView">A WebView containing an ad to be played. Must not be null.</param>
        public void setWebView(WebView theView)
        {
            this.webView = theView;

            // Each call adds the handlers again, so calling twice on one view would run every
            // handler twice per event.
            webView.ScriptNotify += WebView_ScriptNotify;

            webView.SizeChanged += WebView_SizeChanged;
            webView.ContentLoading += WebView_ContentLoading;
            webView.DOMContentLoaded += WebView_DOMContentLoaded;
            webView.NavigationCompleted += WebView_NavigationCompleted;
            webView.NavigationStarting += WebView_NavigationStarting;

        }

        protected abstract void WebView_NavigationStarting(object sender, WebViewNavigationStartingEventArgs e);

        protected abstract void WebView_ContentLoading(object sender, WebViewContentLoadingEventArgs e);

        protected abstract void WebView_DOMContentLoaded(object sender, WebViewDOMContentLoadedEventArgs e);

        protected abstract void WebView_ScriptNotify(object sender, NotifyEventArgs e);

        protected abstract void WebView_SizeChanged(object sender, SizeChangedEventArgs e);

        public abstract Task<bool> BackButtonPressed();

        public abstract void HandleKeyEvent(int key);

        /// <summary>
        /// The SDK interface is read from the mediator in the shared context each time, not cached.
        /// </summary>
        protected ISDKCommandInterface getSdkInterface()
        {
            return (this.adContext.APIMediator.SDKInterface);
        }

        protected virtual void WebView_NavigationCompleted(object sender, WebViewNavigationCompletedEventArgs e)
        {
            // Only the first completed navigation sets Ready, since SetResult throws once the task
            // is complete.
            if (!this.Ready.Task.IsCompleted)
            {
                this.Ready.SetResult(true);
            }
        }

        /// <summary>
        /// Load the ad HTML content into the WebView.
        /// </summary>
        public async virtual Task<bool> LoadWebView()
        {
            // With no web part in the bundle, false is returned at once instead of waiting for a
            // navigation.
            if (!Ad.IsWebPartExist())
            {
                // A navigation may have completed Ready already, so it is only tried.
                this.Ready.TrySetResult(false);
                return (false);
            }
            
            // Otherwise this waits until Ready completes, with true from the base navigation
            // handler.
            return await this.Ready.Task;
        }
    }
}
