/*
 * Loads a third-party MRAID ad into the base bridge's web view by serving the ad's MraidContent,
 * plus the MRAID script string, through a local stream resolver, and then runs the base load.
 * loadJSIntoString must run first because the resolver receives mraidJSString when it is built.
 * Close requests go to the SDK interface when there is one.
 */
using System;
using System.Threading.Tasks;
using DraleRel.adplay;
using DraleRel.sdkEvent;
using DraleRel.utils;
using Windows.Storage;
using Windows.UI.Xaml.Controls;

namespace DraleRel.bridge
{
    sealed class ThirdPartyMraidWebViewBridge : MraidWebViewBridge
    {
        public ThirdPartyMraidWebViewBridge(AdContext adContext, AdBundle theAd) : base(adContext, theAd)
        {
        }

        public async override Task<bool> LoadWebView()
        {
            loadJSIntoString();
            // Null is passed where the Zenteza bridge passes its in-memory zip, and the ad's
            // MraidContent where that bridge passes an empty string.
            LocalStreamUriResolver r = new LocalStreamUriResolver(null, this.Ad.MraidContent, this.mraidJSString);
            this.webView.NavigateToLocalStreamUri(this.webView.BuildLocalStreamUri("tag", "zentezaThirdPartyMraid.html"), r);
            
            // Runs after navigation starts but before the base load is awaited; with no SDK
            // interface there is no privacy button to hide.
            if (this.getSdkInterface() != null)
                await this.getSdkInterface().useCustomPrivacyAsync("true");
            return await base.LoadWebView();
        }

        protected async override Task<string> sendNotifyReadyEvent()
        {
            // The guard makes this a no-op when the page has not defined window.zenteza.
            return await MiscUtils.InvokeScriptAsync(this.Log, this.webView, "if(window.zenteza){window.zenteza.mraidBridge.notifyReadyEvent();}");
        }

        /// <summary>
        /// Left empty, so content loading does not trigger LoadJS as it does in the Zenteza bridge.
        /// </summary>
        protected override void WebView_ContentLoading(object sender, WebViewContentLoadingEventArgs e)
        {
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public override async Task<bool> requestMRAIDClose()
        {
            if (this.getSdkInterface() != null)
                return await this.getSdkInterface().closeAsync(false);
            // With no SDK interface, the close is reported as successful.
            return true;
        }
    }
}
