/*
 * Loads a Zenteza template ad by opening the zip file named in the ad's templateURL part, reading
 * it into memory, and serving its index.html to the web view through a local stream resolver along
 * with the MRAID script. The ready event passes the template settings to the page as JSON.
 * postBundle holds the loaded zip from LoadWebView until Dispose clears it.
 */
using System;
using System.Threading.Tasks;
using DraleRel.adplay;
using DraleRel.utils;
using Windows.Storage;
using Windows.UI.Xaml.Controls;

namespace DraleRel.bridge
{
    sealed class ZentezaMraidWebViewBridge : MraidWebViewBridge
    {
        private InMemoryZipHelper postBundle;

        public ZentezaMraidWebViewBridge(AdContext adContext, AdBundle theAd) : base(adContext, theAd)
        {
        }

        public async override Task<bool> LoadWebView()
        {
            loadJSIntoString();
            // templateURL must be an application URI that the app can open as a StorageFile.
            StorageFile savedFile = await StorageFile.GetFileFromApplicationUriAsync(new Uri(this.Ad.PartsReady["templateURL"]));
            this.postBundle = new InMemoryZipHelper(savedFile);
            // Awaited before the resolver is built, so the bundle is loaded before navigation
            // requests index.html.
            await this.postBundle.Load();
            LocalStreamUriResolver r = new LocalStreamUriResolver(this.postBundle, string.Empty, this.mraidJSString);
            this.webView.NavigateToLocalStreamUri(this.webView.BuildLocalStreamUri("tag", "index.html"), r);
            return await base.LoadWebView();
        }

        /// <summary>
        /// Being async void, the handler returns before LoadJS finishes, and nothing awaits it.
        /// </summary>
        protected async override void WebView_ContentLoading(object sender, WebViewContentLoadingEventArgs e)
        {
            await LoadJS();
        }

        protected async override Task<string> sendNotifyReadyEvent()
        {
            string settingsJSONString = null;
            // The settings map becomes a JSON literal placed directly in the script, so {"a":1}
            // gives notifyReadyEvent({"a":1}).
            settingsJSONString = MiscUtils.DictionaryToJson(this.Ad.TemplateSettingMap, true).Stringify();
            return await MiscUtils.InvokeScriptAsync(this.Log, this.webView, string.Format("if(window.zenteza)window.zenteza.mraidBridge.notifyReadyEvent({0});", settingsJSONString));
        }

        public override void Dispose()
        {
            this.postBundle = null;
            base.Dispose();
        }
    }
}
