/*
 * Shows an ad's post-roll page in a WebView and passes the page's user actions to the SDK
 * interface. LoadWebView can unpack a "postBundle" zip into memory and open its index.html through
 * a local stream resolver, then hands off to the base load. After navigation, injected script
 * sends page actions back through window.external.notify, and ScriptNotify turns them into SDK
 * calls.
 */
using System;
using System.Threading.Tasks;
using DraleRel.adplay;
using DraleRel.utils;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace DraleRel.bridge
{
    class LegacyWebViewBridge : WebViewBridge
    {
        /// <summary>
        /// Holds the unpacked bundle that the resolver serves from. It stays null until LoadWebView
        /// finds a "postBundle" part, and Dispose clears it.
        /// </summary>
        InMemoryZipHelper postBundle = null;

        public LegacyWebViewBridge(AdContext adContext, AdBundle theAd) : base(adContext, theAd)
        {
        }

        public override void Dispose()
        {
            postBundle = null;
            base.Dispose();
        }

        public async override Task<bool> LoadWebView()
        {
            if (Ad.PartsReady.ContainsKey("postBundle"))
            {
                StorageFile file1 = await StorageFile.GetFileFromApplicationUriAsync(new Uri(Ad.PartsReady["postBundle"]));

                postBundle = new InMemoryZipHelper(file1);
                await postBundle.Load();

                LocalStreamUriResolver posthtmlResolver = new LocalStreamUriResolver(postBundle, string.Empty, string.Empty);

                // The "tag" identifier and index.html form the local stream URI, and the resolver
                // answers requests for it from the in-memory bundle.
                webView.NavigateToLocalStreamUri(webView.BuildLocalStreamUri("tag", "index.html"), posthtmlResolver);
            }
            // This runs whether or not a bundle was found.
            return await base.LoadWebView();
        }

        protected async override void WebView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Raises a resize event inside the page each time the control changes size.
            await MiscUtils.InvokeScriptAsync(Log, webView, "window.dispatchEvent(new Event('resize'));");
        }

        protected override void WebView_ContentLoading(object sender, WebViewContentLoadingEventArgs e)
        {
            // do nothing
        }

        protected override void WebView_NavigationStarting(object sender, WebViewNavigationStartingEventArgs e)
        {
            // do nothing
        }

        protected override void WebView_DOMContentLoaded(object sender, WebViewDOMContentLoadedEventArgs e)
        {
            // do nothing
        }

        protected async override void WebView_NavigationCompleted(object sender, WebViewNavigationCompletedEventArgs e)
        {
            // Runs only after navigation completes, so the page's scripts exist; the init call is
            // skipped when the page defines no zentezaInit.
            await MiscUtils.InvokeScriptAsync(Log, webView, "if(typeof zentezaInit == 'function'){zentezaInit({\"privacyPolicyEnabled\":true})}");
            // Defines actionClicked so page buttons can send a string through
            // window.external.notify, which arrives in WebView_ScriptNotify.
            await MiscUtils.InvokeScriptAsync(Log, webView, "(function(){window.actionClicked = function(e){window.external.notify(e)}})()");
            base.WebView_NavigationCompleted(sender, e);
        }

        protected override void WebView_ScriptNotify(object sender, NotifyEventArgs e)
        {
            // Values that match no case are ignored. "download" records the action, fires
            // "postroll_click" tracking, then closes.
            switch (e.Value)
            {
                case "download":
                    getSdkInterface().actionAsync(ClickEvent.Action.Download);
                    getSdkInterface().tpatAsync("postroll_click");
                    getSdkInterface().closeAsync(false);
                    break;
                case "close":
                    if (getSdkInterface() != null)
                        getSdkInterface().closeAsync(false);
                    break;
                case "replay":
                    getSdkInterface().actionAsync(ClickEvent.Action.Replay);
                    break;
                case "privacy":
                    getSdkInterface().openPrivacyAsync("https://www.adnetwork.example/privacy/");
                    break;
            }

        }

        public async override Task<bool> BackButtonPressed()
        {
            // Closes the ad when an SDK interface exists, and always returns true to mark the
            // press as handled.
            if (getSdkInterface() != null)
                getSdkInterface().closeAsync(false);

            return true;
        }

        public override void HandleKeyEvent(int key)
        {
            if (key == KeyInputEvent.ENTER)
            {
                Log.Debug("Process Enter button, go to download");
                // Enter calls the page's doSomething with "download", and the call is not awaited.
                MiscUtils.InvokeScriptAsync(this.Log, this.webView, "doSomething('download')");
            }
        }
    }
}
