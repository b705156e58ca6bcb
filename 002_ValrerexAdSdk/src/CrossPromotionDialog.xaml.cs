using Valrerex.AdSdk.Json;
using System;
using System.Linq;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Phone.UI.Input;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Navigation;

namespace Valrerex.AdSdk
{
    internal sealed partial class CrossPromotionDialog : UserControl
    {
        private static readonly Log Log = new Log("CrossPromotionDialog");
        private CrossPromotionManager mManager;
        private Promotion mPromotion;

        /// <summary>
        /// A null manager, promotion or promotion HTML is rejected before anything is loaded into
        /// the WebView.
        /// </summary>
        internal CrossPromotionDialog(CrossPromotionManager manager, Promotion promotion)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("adManager");
            }

            if (promotion == null)
            {
                throw new ArgumentNullException("promotion");
            }

            if (promotion.html == null)
            {
                throw new ArgumentNullException("promotion.html");
            }

            mManager = manager;
            mPromotion = promotion;
            // InitializeComponent must run first, because mWebView is created by the XAML.
            InitializeComponent();
            mWebView.NavigateToString(promotion.html);

            // Back-button handling is hooked only where the hardware button type exists, and Close
            // unhooks it under the same check; a popup the manager closes (on suspend) unhooks it
            // when the dialog leaves the window.
            if (ApiInformation.IsTypePresent("Windows.Phone.UI.Input.HardwareButtons"))
            {
                HardwareButtons.BackPressed += HardwareButtons_BackPressed;
                Unloaded += (s, e) => HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
            }
        }

        void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            // Back counts as "no" and is marked handled, so it dismisses the promotion instead of
            // navigating the host app.
            e.Handled = true;
            NoClicked();
        }

        private void WebViewNavigationCompleted(WebView sender, WebViewNavigationCompletedEventArgs args)
        {
            if (args.IsSuccess)
            {
                // Loading is asynchronous, so permission is checked again here; the dialog closes
                // without counting an impression if promotions are now disallowed.
                if (!mManager.AllowPromotions())
                {
                    // Load finished but now we can't show the dialog anyway, sit back and wait for retry times to progress.
                    Log.Info("Promotion loaded but currently we cant show it. discard");
                    Close();
                    return;
                }

                Log.Info("Cross promotion {0} loaded; sending impression.", mPromotion.guid);
                // The impression is sent only after the HTML loaded and the dialog became visible.
                Visibility = Windows.UI.Xaml.Visibility.Visible;

                string request_str = CreateServerRequest();
                Utils.HttpPost(mManager.ServerUrl() + "api/incr_promo_impressions", request_str);

                // The script hides body overflow so the promotion page shows no scroll bars inside
                // the fixed-size dialog.
                string script = @"function SetBodyOverFlowHidden()
                            {
                                document.body.style.overflow = 'hidden';
                                return 'Set Style to hidden';
                            }                            
                            SetBodyOverFlowHidden();";
                mWebView.InvokeScriptAsync("eval", new string[] { script });
            }
            else
            {
                Log.Error(string.Format("Failed to load cross promotion {0} html: {1}", mPromotion.guid, args.WebErrorStatus.ToString()));
                Close();
            }
        }

        /// <summary>
        /// The promotion HTML reports the user's choice through window.external.notify. Only "yes",
        /// "no" and "never" are acted on.
        /// </summary>
        private void WebView_ScriptNotify(object sender, NotifyEventArgs e)
        {
            switch (e.Value)
            {
                case "yes":
                    YesClicked();
                    break;
                case "no":
                    NoClicked();
                    break;
                case "never":
                    NeverClicked();
                    break;
                default:
                    Log.Error("Received invalid value \"" + e.Value + "\" from webview script notify.");
                    break;
            }
        }

        private async void YesClicked()
        {
            Uri uri = mPromotion.click_url;
            Log.Info("Yes clicked, launching url {0}.", uri);

            // A click is reported to the server only if the launch succeeded; the dialog closes
            // either way.
            bool success = await Launcher.LaunchUriAsync(uri);
            if (success)
            {
                Log.Info("Launch succeeded, sending click to server.", mPromotion.click_url);

                string request_str = CreateServerRequest();
                Utils.HttpPost(mManager.ServerUrl() + "api/incr_promo_clicks", request_str);

                // If user clicked that they like it, we can now assume they noticed the promotion and are willing to open it.
                // It is fine to disable now, because the same promotion could appear on the same game anyway since it is an ad service thing.
                mManager.DisablePromotion(mPromotion);
            }
            else
            {
                Log.Error("Launch failed");
            }

            // Close the dialog because its locked visible. Added this because before it brought the
            // dialog back on top, which made the feature seem broken when in fact it was working all along.
            Close();
        }

        private void NoClicked()
        {
            Log.Info("No clicked.", mPromotion.guid);
            // "No" only removes the promotion from the current set, while "never" disables it.
            mManager.RemovePromotion(mPromotion);
            Close();
        }

        private void NeverClicked()
        {
            Log.Info("Never clicked, disabling promotion.", mPromotion.guid);
            mManager.DisablePromotion(mPromotion);
            Close();
        }

        /// <summary>
        /// Every exit path of the dialog ends here, so the back handler is removed before the
        /// manager closes the promotion.
        /// </summary>
        private void Close()
        {
            if (ApiInformation.IsTypePresent("Windows.Phone.UI.Input.HardwareButtons"))
            {
                HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
            }

            mManager.ClosePromotion();
        }

        /// <summary>
        /// Impressions and clicks share this request body, which identifies the package, device
        /// family, locale, promotion guid and advertising id.
        /// </summary>
        private string CreateServerRequest()
        {
            string packageName = mManager.GetAdManager().GetPackageName();
            string deviceFamily = mManager.GetAdManager().GetDeviceFamily();
            string deviceLocale = mManager.GetLocale();
            string cpGuid = mPromotion.guid.ToString();
            string advId = mManager.GetAdvertisingId();

            return JSONHelper.CreatePromotionRequest(packageName, deviceFamily, deviceLocale, cpGuid, advId);
        }
    }
}
