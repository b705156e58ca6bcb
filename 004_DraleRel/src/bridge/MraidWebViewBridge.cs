/*
 * Connects an MRAID ad running in a WebView to the host app. It injects the MRAID script, pushes
 * properties such as viewability and sizes into the page through window.zenteza, and passes mraid:
 * script notifications to the ad context's API mediator. The constructor registers the instance as
 * the mediator's JS interface and subscribes to the environment's resume and suspend events, and
 * Dispose unsubscribes from them. After each navigation completes, mraidBridgeInit routes page
 * messages to the host, sends the initial properties and then the subclass's ready event. Key
 * input moves focus through elements with tabIndex 1 to 3 and clicks the focused one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.Data.Json;
using DraleRel.adplay;
using DraleRel.utils;
using Windows.Storage;

namespace DraleRel.bridge
{
    /// <summary>
    /// Subclasses supply sendNotifyReadyEvent, the last step of the bridge setup that runs after
    /// navigation.
    /// </summary>
    abstract class MraidWebViewBridge : WebViewBridge, IJSCommandInterface
    {
        /// <summary>
        /// Starts at 0, outside the 1..3 focus range. The first NEXT therefore focuses index 1, and
        /// the first PREVIOUS wraps from -1 to 3.
        /// </summary>
        int currentIndex = 0;

        private Dictionary<string, string> staticPropertiesDic = new Dictionary<string, string>();

        /// <summary>
        /// Stays empty until loadJSIntoString runs, so LoadJS or mraidFirstInject called earlier
        /// pass an empty script.
        /// </summary>
        protected string mraidJSString = string.Empty;

        public MraidWebViewBridge(AdContext adContext, AdBundle theAd) : base(adContext, theAd)
        {
            // Calls made through adContext.APIMediator.JSInterface, including those made by this
            // class, then reach this instance.
            adContext.APIMediator.JSInterface = this;
            //订阅AppResume事件
            InstanceManager.Environment[adContext.Namespace].Resuming += AdPlayer_Resuming;
            //订阅AppSuspend事件
            InstanceManager.Environment[adContext.Namespace].Suspending += AdPlayer_Suspending;
        }

        private void AdPlayer_Resuming(object sender, EventArgs e)
        {
            // true.ToString() yields "True", so the property is sent as the string form of the
            // boolean.
            var propertiesObject = MiscUtils.DictionaryToJson(new Dictionary<string, string>()
            {
                ["isViewable"] = true.ToString(),
            });
            // The handler returns without waiting, and the script call itself is marshalled onto
            // the UI thread, where the WebView is used.
            Task.Run(async () => 
            {
                await MiscUtils.ExecuteTaskInUIThreadAsync(async () => 
                {
                    await adContext.APIMediator.JSInterface.notifyPropertiesChange(propertiesObject);
                });
            });
        }

        /// <summary>
        /// The notify task is not awaited, so true is returned before the script has run.
        /// </summary>
        public override bool Pause()
        {
            var propertiesObject = MiscUtils.DictionaryToJson(new Dictionary<string, string>()
            {
                ["isViewable"] = false.ToString(),
            });
            adContext.APIMediator.JSInterface.notifyPropertiesChange(propertiesObject);
            return true;
        }
        public override bool ContinuePlay()
        {
            var propertiesObject = MiscUtils.DictionaryToJson(new Dictionary<string, string>()
            {
                ["isViewable"] = true.ToString(),
            });
            adContext.APIMediator.JSInterface.notifyPropertiesChange(propertiesObject);
            return true;
        }

        private void AdPlayer_Suspending(object sender, Windows.ApplicationModel.SuspendingEventArgs e)
        {
            var propertiesObject = MiscUtils.DictionaryToJson(new Dictionary<string, string>()
            {
                ["isViewable"] = false.ToString(),
            });
            Task.Run(async () =>
            {
                await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                {
                    await adContext.APIMediator.JSInterface.notifyPropertiesChange(propertiesObject);
                });
            });
        }

        public override void Dispose()
        {
            // Unsubscribing before base.Dispose stops later resume or suspend events from reaching
            // a disposed bridge.
            InstanceManager.Environment[adContext.Namespace].Resuming -= AdPlayer_Resuming;
            InstanceManager.Environment[adContext.Namespace].Suspending -= AdPlayer_Suspending;
            base.Dispose();
        }


        /// <summary>
        /// For a 1920x1080 screen, maxSize and screenSize are {height:"1080",width:"1920"}, and
        /// both positions add x "0" and y "0". The (int) casts drop any fractional part of the
        /// screen size.
        /// </summary>
        JsonObject getInitialPropertiesDic()
        {
            int ScreenHeight = (int)InstanceManager.Environment[adContext.Namespace].DeviceInfo.ScreenHeight;
            int ScreenWidth = (int)InstanceManager.Environment[adContext.Namespace].DeviceInfo.ScreenWidth;

            var sizePropertiesDic = new Dictionary<string, string>()
            {
                ["height"] = ScreenHeight.ToString(),
                ["width"] = ScreenWidth.ToString(),
            };

            // This is built before x and y are added to the dictionary, so the size object carries
            // only height and width.
            var maxSizeObject = MiscUtils.DictionaryToJson(sizePropertiesDic);

            sizePropertiesDic["x"] = "0";
            sizePropertiesDic["y"] = "0";

            var positionObject = MiscUtils.DictionaryToJson(sizePropertiesDic);

            var propertiesObject = MiscUtils.DictionaryToJson(new Dictionary<string, string>() 
            {
                ["os"] = "windows",
                ["osVersion"] = "Win10",
                ["version"] = "1.0",
                ["isViewable"] = true.ToString(),
                ["enableBackImmediately"] = adContext.AdConfig.BackButtonImmediatelyEnabled.ToString(),
                ["placementType"] = "interstitial",
                ["incentivized"] = adContext.AdConfig.Incentivized.ToString(),
            });

            propertiesObject.Add("maxSize", maxSizeObject);
            propertiesObject.Add("screenSize", maxSizeObject);
            propertiesObject.Add("defaultPosition", positionObject);
            propertiesObject.Add("currentPosition", positionObject);

            // Every feature flag is reported as "False".
            var supportsStrings = new Dictionary<string, string>()
            {
                ["inlineVideo"] = false.ToString(),
                ["sms"] = false.ToString(),
                ["storePicture"] = false.ToString(),
                ["calendar"] = false.ToString(),
                ["tel"] = false.ToString(),
            };

            propertiesObject.Add("supports", MiscUtils.DictionaryToJson(supportsStrings));

            return propertiesObject;
        }

        /// <summary>
        /// An empty override, so the base class does nothing for navigation start.
        /// </summary>
        protected override void WebView_NavigationStarting(object sender, WebViewNavigationStartingEventArgs e)
        {
        }

        /// <summary>
        /// An empty override, so the base class does nothing for DOMContentLoaded.
        /// </summary>
        protected override void WebView_DOMContentLoaded(object sender, WebViewDOMContentLoadedEventArgs e)
        {
        }

        /// <summary>
        /// JS字符转内存;
        /// </summary>
        protected void loadJSIntoString()
        {
            // The resource is Base64 text, and the decoded bytes are read as UTF-8 to give the
            // script source.
            var convert = Convert.FromBase64String(Resources.vg_mraid_min_js);
            mraidJSString = Encoding.UTF8.GetString(convert, 0, convert.Length);
        }

        /// <summary>
        /// 异步加载JS文件
        /// </summary>
        /// <returns></returns>
        protected async Task LoadJS()
        {
            // Running the injection through the UI-thread helper lets LoadJS be awaited from any
            // thread.
            await MiscUtils.ExecuteTaskInUIThreadAsync(async () => {
                await MiscUtils.InvokeScriptAsync(Log, webView, mraidJSString);
            });
        }


        /// <summary>
        /// For a new size of 800x600, height is "600" and width is "800". Only the four size and
        /// position keys are sent, so viewability and the other initial properties are left
        /// unchanged.
        /// </summary>
        protected override async void WebView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var propertiesDic = new Dictionary<string, string>()
            {
                ["height"] = e.NewSize.Height.ToString(),
                ["width"] = e.NewSize.Width.ToString(),
            };

            var maxSizeObject = MiscUtils.DictionaryToJson(propertiesDic);

            propertiesDic["x"] = "0";
            propertiesDic["y"] = "0";

            var positionObject = MiscUtils.DictionaryToJson(propertiesDic);

            var propertiesObject = MiscUtils.DictionaryToJson(new Dictionary<string, string>()
            {
            });

            propertiesObject.Add("maxSize", maxSizeObject);
            propertiesObject.Add("screenSize", maxSizeObject);
            propertiesObject.Add("defaultPosition", positionObject);
            propertiesObject.Add("currentPosition", positionObject);

            await MiscUtils.ExecuteTaskInUIThreadAsync(async () => 
            {
                Log.Info("Send Notify notifyPropertiesChange Event");
                await adContext.APIMediator.JSInterface.notifyPropertiesChange(propertiesObject);
            });

        }

        protected override async void WebView_ScriptNotify(object sender, NotifyEventArgs e)
        {
            Log.Info($"Receive script notify： {e.Value}");

            // A value that is not an absolute URI is ignored. Only mraid: URIs go to the
            // mediator, with the host as the command and the query split into arguments.
            Uri uri;
            Uri.TryCreate(e.Value, UriKind.Absolute, out uri);
            if (uri != null && uri.Scheme == "mraid")
            {
                Dictionary<string, string> properties = MiscUtils.SplitJSCommandToDictionary(uri.Query);
                string command = uri.Host;

                await adContext.APIMediator.processMRAIDCommand(command, properties);
            }
        }

        protected override async void WebView_NavigationCompleted(object sender, WebViewNavigationCompletedEventArgs e)
        {
            // Setup is awaited on the UI thread, so it has finished before the base handler runs.
            await MiscUtils.ExecuteTaskInUIThreadAsync(mraidBridgeInit);
            base.WebView_NavigationCompleted(sender, e);
        }

        /// <summary>
        /// JS接口;
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public async Task<bool> notifyCommandComplete(string command)
        {
            // The work goes to the thread pool and then to the UI thread, and it is awaited before
            // the method returns true.
            await System.Threading.Tasks.Task.Run(async () => 
            {
                await commandRunOnUIThread();
            });


            return true;
        }

        public async Task<bool> fireVideoCompleteEvent()
        {
            // Only ads of type "zenteza_mraid" get the script call. Any other type returns true
            // and nothing is sent to the page.
            if (Ad.AdType == "zenteza_mraid") {
                await MiscUtils.ExecuteTaskInUIThreadAsync(commandFireVideoCompleteRunOnUIThread);
            }

            return true;
        }

        public async Task<bool> notifyPropertiesChange(JsonObject changedProperties)
        {
            // Stringify produces JSON text, which is placed directly as the argument of the
            // JavaScript call.
            string jsonString = changedProperties.Stringify();
            // The guard on window.zenteza keeps the call harmless if the ad script has not been
            // injected or has not loaded yet.
            await MiscUtils.InvokeScriptAsync(Log, webView, $"if(window.zenteza)window.zenteza.mraidBridge.notifyPropertiesChange({jsonString});");
            return true;
        }


        public virtual async Task<bool> requestMRAIDClose()
        {
            // The method is virtual, so subclasses can replace how a close is requested.
            await MiscUtils.InvokeScriptAsync(Log, webView, "if(window.zenteza){window.zenteza.mraidBridgeExt.requestMRAIDClose();}");
            return true;
        }

        public override async Task<bool> BackButtonPressed()
        {
            // The close request is not awaited, so the back press is reported as handled at once.
            adContext.APIMediator.JSInterface.requestMRAIDClose();
            return true;
        }

        public override void HandleKeyEvent(int key)
        {
            // The three checks are separate ifs, so each key value is tested against every
            // constant.
            if (key == KeyInputEvent.ENTER)
            {    // okay key
                clickFocusedElement();
            }
            if (key == KeyInputEvent.NEXT)
            {    // rightkey,downkey
                focusNextElement();
            }
            if (key == KeyInputEvent.PREVIOUS)
            {    // leftkey,upkey
                focusPreviousElement();
            }
        }
        private void focusPreviousElement()
        {
            MiscUtils.InvokeScriptAsync(Log, webView, jsFocusByIndex(prevIndex()));
        }
        private int prevIndex()
        {
            return newIndex(currentIndex - 1);
        }
        private void focusNextElement()
        {
            MiscUtils.InvokeScriptAsync(Log, webView, jsFocusByIndex(nextIndex()));
        }
        private int nextIndex()
        {
            return newIndex(currentIndex + 1);
        }
        /// <summary>
        /// Stores the wrapped index as a side effect. For example, 4 becomes 1 and 0 becomes 3, so
        /// focus cycles through 1..3.
        /// </summary>
        private int newIndex(int v)
        {
            const int maxIndex = 3; // number of elements which can get focus
            const int minIndex = 1; // the start value of the tab index

            currentIndex = v;
            if (currentIndex > maxIndex)
            {
                currentIndex = minIndex;
            }
            if (currentIndex < minIndex)
            {
                currentIndex = maxIndex;
            }
            return currentIndex;
        }
        /// <summary>
        /// The doubled braces are String.Format escapes. The script focuses and scrolls to the
        /// first element in document order whose tabIndex equals the index, and does nothing if
        /// there is no match.
        /// </summary>
        static private String jsFocusByIndex(int index)
        {
            return String.Format("(function() {{console.log('change focus to index:' + {0});" +
                   " var elements = document.getElementsByTagName(\"*\");" +
                   "for (var i = 0; i < elements.length; i++)" +
                   "{{" +
                   "    if (elements[i].tabIndex == {0})" +
                   "    {{" +
                   "        elements[i].focus();" +
                   "        elements[i].scrollIntoView();" +
                   "        break;" +
                   "    }}" +
                   "}}" +
                   "}})()", index);
        }
        private void clickFocusedElement()
        {
            // The click goes to whichever element currently has focus, which is usually the one
            // set by jsFocusByIndex.
            String jscode = "document.activeElement.click()";
            MiscUtils.InvokeScriptAsync(Log, webView, jscode);
        }

        /// <summary>
        /// Called last in mraidBridgeInit, after the initial properties have been sent.
        /// </summary>
        protected abstract Task<string> sendNotifyReadyEvent();

        /// <summary>
        /// Unlike LoadJS, this does not marshal to the UI thread itself.
        /// </summary>
        async Task mraidFirstInject()
        {
            await MiscUtils.InvokeScriptAsync(Log, webView, mraidJSString);
        }

        async private Task mraidBridgeInit()
        {
            Log.Info("Send Notify notifyPropertiesChange Event");
            // Setting notifyContainer first sends the page's messages through
            // window.external.notify into WebView_ScriptNotify, so replies to the properties and
            // ready event that follow can reach the mediator.
            await MiscUtils.InvokeScriptAsync(Log, webView, "if (window.zenteza){window.zenteza.mraidBridge.notifyContainer = function(message){window.external.notify(message);};}");
            await adContext.APIMediator.JSInterface.notifyPropertiesChange(getInitialPropertiesDic());
            Log.Info("Send Notify Ready Event");
            await sendNotifyReadyEvent();
        }

        async Task dispatchCommandComplete()
        {
            // Returns early without a script call when there is no WebView, for example one
            // already released.
            if (webView == null) {
                return;
            }
            await MiscUtils.InvokeScriptAsync(Log, webView, "if(window.zenteza){window.zenteza.mraidBridge.notifyCommandComplete();}");
        }

        /// <summary>
        /// Marshals dispatchCommandComplete onto the UI thread, where the WebView is used.
        /// </summary>
        private async Task commandRunOnUIThread()
        {
            await MiscUtils.ExecuteTaskInUIThreadAsync(dispatchCommandComplete);
        }
        /// <summary>
        /// This runs on the UI thread because fireVideoCompleteEvent invokes it through the
        /// UI-thread helper.
        /// </summary>
        private async Task commandFireVideoCompleteRunOnUIThread()
        {
            await MiscUtils.InvokeScriptAsync(Log, webView, "if(window.zenteza){window.zenteza.mraidBridgeExt.fireVideoCompleteEvent();}");
        }

    }
}
