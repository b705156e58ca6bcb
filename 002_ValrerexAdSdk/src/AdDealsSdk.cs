/*
 * Wraps a static ad manager from an external SDK, tracking its setup in a three-value state.
 * Initialize stores the panel and starts setup; the SDK's success and failure events then move the
 * state. Each ad request passes the stored panel and an ad kind to the SDK.
 */
using System;
using System.Threading.Tasks;

using Windows.UI.Xaml.Controls;

namespace Valrerex.AdSdk
{
    class AdDealsSdk
    {
        private enum State
        {
            NotInitialized,
            Initializing,
            Initialized
        }

        private static Panel mPanel;

        internal static Panel Panel => mPanel;

        private static readonly Log Log = new Log("AdDeals Sdk");
        private static State mState = State.NotInitialized;

        /// <summary>
        /// Acts only from NotInitialized, so calls made during or after setup do nothing; the
        /// failure handler resets the state, letting this method run again.
        /// </summary>
        internal static void Initialize(Panel panel, string appId, string appKey)
        {
            if (mState == State.NotInitialized)
            {
                // The state and panel are set before the SDK call, so they are already in place if
                // the SDK raises a result event at once.
                mState = State.Initializing;
                mPanel = panel;

                // Both handlers are attached before InitSDK starts, so neither result event can be
                // missed.
                AdDealsUniversalSDKW81.AdManager.InitSDKSuccess += AdDealsManager_InitSDKSuccess;
                AdDealsUniversalSDKW81.AdManager.InitSDKFailed += AdDealsManager_InitSDKFailed;
                AdDealsUniversalSDKW81.AdManager.InitSDK(panel, appId, appKey);
            }
        }

        private static void AdDealsManager_InitSDKFailed(object sender, EventArgs e)
        {
            Log.Error("SDK initialization failed!");
            mState = State.NotInitialized;
        }

        private static void AdDealsManager_InitSDKSuccess(object sender, EventArgs e)
        {
            Log.Debug("SDK initialized.");
            mState = State.Initialized;
        }

        internal static Task<AdDealsUniversalSDKW81.Views.UserControls.AdDealsPopupAd> GetInterstitial()
        {
            return GetAd(AdDealsUniversalSDKW81.AdManager.AdKind.Interstitial);
        }

        internal static Task<AdDealsUniversalSDKW81.Views.UserControls.AdDealsPopupAd> GetVideo()
        {
            return GetAd(AdDealsUniversalSDKW81.AdManager.AdKind.Video);
        }

        /// <summary>
        /// Uses the panel stored by Initialize, so Initialize must have run first.
        /// </summary>
        internal static Task<AdDealsUniversalSDKW81.Views.UserControls.AdDealsPopupAd> GetAd(AdDealsUniversalSDKW81.AdManager.AdKind kind)
        {
            return AdDealsUniversalSDKW81.AdManager.GetPopupAd(mPanel, kind);
        }
    }
}
