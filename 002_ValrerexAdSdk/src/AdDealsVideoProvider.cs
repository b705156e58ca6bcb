/*
 * Wraps the AdDeals SDK as a rewarded video provider. The constructor sets up the SDK on the given
 * panel and starts caching an ad, the cache events report whether loading worked, and Show plays
 * the cached ad. mAd and mAdOpen hold the shared state. mAd is fetched when it is first needed and
 * dropped after each playback, so the next cache or Load fetches a new ad object. On
 * Windows.Mobile devices the status bar is hidden during playback and shown again when it ends.
 */
using AdDealsUniversalSDKW81;
using AdDealsUniversalSDKW81.Views.UserControls;
using System;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml.Controls;

namespace Valrerex.AdSdk
{
    internal class AdDealsVideoProvider : VideoProvider
    {
        private static readonly Log Log = new Log("AdDeals Video Provider");

        /// <summary>
        /// CacheAd creates this and AdFinished sets it back to null. While it is null,
        /// IsVideoAvailable reports false.
        /// </summary>
        private AdDealsPopupAd mAd;
        private bool mAdOpen;
        private bool mClicked;

        internal AdDealsVideoProvider(Panel panel, string appId, string appKey)
        {
            AdDealsSdk.Initialize(panel, appId, appKey);

            CacheAd();
        }

        internal override string AdServerId => Providers.AdDealsServerId(AdType.Video);

        internal override void Close()
        {

        }

        internal override bool IsVideoAvailable()
        {
            return mAd?.IsCachedAdAvailable() == true;
        }

        internal override bool IsVideoPlaybackOngoing()
        {
            return mAdOpen;
        }

        internal override async void Load()
        {
            if (IsVideoAvailable())
                OnLoaded();
            else
                CacheAd();
        }

        /// <summary>
        /// The cache handlers are attached only when a new ad object is fetched, so calling this
        /// again on the same object does not attach them twice.
        /// </summary>
        private async void CacheAd()
        {
            if (mAd == null)
            {
                mAd = await AdDealsSdk.GetVideo();
                mAd.CacheAdSuccess += Ad_CachedAdSuccess;
                mAd.CacheAdFailed += Ad_CacheAdFailed;
            }

            mAd.CacheAd();
        }

        internal override void SetLogLevel(LogLevel level)
        {
            Log.LogLevel = level;
        }

        internal override async void Show()
        {
            var ad = mAd;

            // Windows phone requires status bar to be hidden
            if (AdManager.Instance.GetDeviceFamily() == "Windows.Mobile")
            {
                ApplicationView.GetForCurrentView().SuppressSystemOverlays = true;
                await StatusBar.GetForCurrentView().HideAsync();
            }

            ad.AdClosed += Ad_AdClosed;
            ad.ShowAdFailed += Ad_ShowAdFailed;
            ad.VideoRewardGranted += Ad_VideoRewardGranted;
            // This is set before ShowAd so that any close, failure or reward event that follows
            // gets past the guard in AdFinished.
            mAdOpen = true;
            ad.ShowAd();
        }

        private void AdFinished(bool success)
        {
            // Stops a second finishing event from running. After a reward is granted, the later
            // close event finds mAdOpen false and returns.
            if (!mAdOpen)
                return;

            // Windows phone requires status bar to be un-hidden
            if (AdManager.Instance.GetDeviceFamily() == "Windows.Mobile")
            {
                ApplicationView.GetForCurrentView().SuppressSystemOverlays = false;
                StatusBar.GetForCurrentView().ShowAsync();
            }
                

            mAdOpen = false;
            mAd = null;

            // Passes the opposite of success. A granted reward reports false, and a close or a
            // show failure reports true.
            OnFinished(!success);
        }

        //**** ADDEALS EVENTS ****

        private void Ad_CachedAdSuccess(object sender, EventArgs e)
        {
            Log.Debug("Cache ad success");

            OnLoaded();
        }

        private void Ad_CacheAdFailed(object sender, EventArgs e)
        {
            Log.Debug("Cache ad failed");

            OnLoadingFailed();
        }

        private void Ad_AdClosed(object sender, EventArgs e)
        {
            Log.Debug("Ad closed");

            AdFinished(false);
        }

        private void Ad_ShowAdFailed(object sender, EventArgs e)
        {
            Log.Debug("Show ad failed");

            AdFinished(false);
        }

        private void Ad_VideoRewardGranted(object sender, EventArgs e)
        {
            Log.Debug("Video reward granted");

            AdFinished(true);
        }
    }
}
