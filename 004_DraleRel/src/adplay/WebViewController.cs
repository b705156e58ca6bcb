/*
 * Hosts an ad in a WebView that sits in a Grid, and that Grid is the content of a Page, which
 * GetView hands out. The constructor builds the page and leaves it collapsed. show and hide toggle
 * the page's visibility. Load replaces any existing WebViewBridge with a new one bound to the same
 * WebView. That bridge then receives pause, resume, back-button and key events. activeView places
 * the publisher's view behind the WebView in the grid, and deactiveView removes it.
 */
using System;
using System.Threading.Tasks;

using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

using DraleRel.util;
using DraleRel.bridge;

namespace DraleRel.adplay
{
    /// <summary>
    /// Web Drive ad management object, handle what is need after ad is loaded
    /// </summary>
    class WebViewController : AdViewController
    {
        public static string WebViewControllerTag = "WebViewController";

        protected Page page;
        protected WebView webView;
        protected WebViewBridge webViewBridge;

        private Grid webViewRootGrid;

        /// <summary>
        /// Set by Load and never cleared, so IsNeedReload reports true from the first load onward.
        /// </summary>
        private bool isLoaded = false;

        public WebViewController(AdContext adContext) : base(adContext)
        {
            createWebView();
        }

        private void constructPage()
        {
            webViewRootGrid = new Grid() { Name = "webRootView" };

            webView = new WebView()
            {
                Name = "webView",
                Visibility = Visibility.Visible,
                DefaultBackgroundColor = Colors.Transparent,
        };

            webViewRootGrid.Children.Add(webView);
        }

        private void createWebView()
        {
            page = new Page();

            constructPage();

            page.Content = webViewRootGrid;

            // The page starts collapsed, so show must run before the ad is visible.
            hide();
        }

        public override void Dispose()
        {
            if (webViewBridge != null)
            {
                webViewBridge.Dispose();
                webViewBridge = null;
            }

            // reset webView in the end, since we may need something about resource of this webview in disposing
            webView.NavigateToString("<html></html>");
            webView = null;

            // release resource of this controller
            base.Dispose();
        }

        protected override void show()
        {
            if (null != page)
            {
                page.Visibility = Visibility.Visible;
            }
        }

        protected override bool deactiveView()
        {
            webViewRootGrid.Children.Remove(getAdContext().PublisherView);

            return true;
        }

        protected override bool activeView()
        {
            // Index 0 makes the publisher view the first child, so the grid renders it beneath the
            // WebView.
            webViewRootGrid.Children.Insert(0, getAdContext().PublisherView);

            return true;
        }

        protected override void hide()
        {
            if (null != page)
            {
                page.Visibility = Visibility.Collapsed;
            }
        }

        public override Task<bool> GetCompletionTask()
        {
            // This is the bridge's readiness task, so it is only meaningful after Load has created
            // a bridge.
            return webViewBridge.Ready.Task;
        }

        public override string Tag()
        {
            return WebViewControllerTag;
        }

        public override UIElement GetView()
        {
            return page;
        }

        public override bool IsNeedReload()
        {
            return isLoaded;
        }

        public override bool Pause()
        {
            if (null != webViewBridge)
            {
                webViewBridge.Pause();
            }
            return true;
        }

        public override bool ContinuePlay()
        {
            if (null != webViewBridge)
            {
                webViewBridge.ContinuePlay();
            }
            return true;
        }

        public async override Task<bool> Load(AdBundle ad, TimeSpan timeout)
        {
            // Disposing the old bridge first keeps only one bridge attached to the shared WebView.
            if (null != webViewBridge)
            {
                webViewBridge.Dispose();
            }

            webViewBridge = WebViewBridge.create(getAdContext(), ad);
            webViewBridge.setWebView(webView);
            // The flag is set before awaiting the load, so it stays true even when that load
            // returns false.
            isLoaded = true;
            return await webViewBridge.LoadWebView();
        }

        public async override Task<bool> RequestClose()
        {
            // With no bridge, closing is allowed at once; otherwise the bridge's back-button
            // handling decides.
            return null != webViewBridge ? await webViewBridge.BackButtonPressed() : true;
        }

        internal void HandleKeyEvent(int key)
        {
            // Keys that arrive before Load has created a bridge are dropped.
            if (null != webViewBridge)
            {
                webViewBridge.HandleKeyEvent(key);
            }
        }
    }
}
