/*
 * Wraps one Microsoft Advertising InterstitialAd set up for video so the manager can load, show
 * and close it through the VideoProvider contract. The constructor wires the ad's events and
 * requests an ad at once, so an ad may already be Ready when the manager first calls Load. The
 * ad's events become base-class callbacks: AdReady becomes a loaded report, Completed and
 * Cancelled become finished reports, and ErrorOccurred becomes a loading failure. After a finish,
 * a cancel or a Close, a new request is made so the next ad is fetched in the background.
 */
using Windows.UI.Xaml;
using Microsoft.Advertising.WinRT.UI;
using System.Globalization;

namespace Valrerex.AdSdk
{
    class MicrosoftVideoProvider : VideoProvider
    {
        private InterstitialAd mFullscreenAd;
        private string mApplicationId;
        private string mAdUnitId;
        private static readonly Log Log = new Log("Microsoft Video Provider");
        
        internal MicrosoftVideoProvider(string appId, string adUnitId)
        {
			Log.Info("Initializing Microsoft Video Provider");

			mFullscreenAd = new InterstitialAd();
			mFullscreenAd.AdReady += FullscreenAd_AdReady;
			mFullscreenAd.ErrorOccurred += FullscreenAd_ErrorOccurred;
			mFullscreenAd.Completed += FullscreenAd_Completed;
			mFullscreenAd.Cancelled += FullscreenAd_Cancelled;
			// The country is the device's current region as its two-letter ISO code, for example
			// US.
			mFullscreenAd.CountryOrRegion = RegionInfo.CurrentRegion.TwoLetterISORegionName;

			mApplicationId = appId;
			mAdUnitId = adUnitId;

			mFullscreenAd.RequestAd(Microsoft.Advertising.WinRT.UI.AdType.Video, mApplicationId, mAdUnitId);
        }

        internal override void Load()
        {
			Log.Info("Load video with values {0} {1}", mApplicationId, mAdUnitId);

			Log.Info("Current state {0}", mFullscreenAd.State.ToString());
			// A ready ad is reported straight away; otherwise a new request is made and the result
			// arrives later through FullscreenAd_AdReady or FullscreenAd_ErrorOccurred.
			if (mFullscreenAd.State == InterstitialAdState.Ready)
            {
                OnLoaded();
           
            }
            else
            {
                mFullscreenAd.RequestAd(Microsoft.Advertising.WinRT.UI.AdType.Video, mApplicationId, mAdUnitId);
            }
        }

        internal override string AdServerId { get { return Providers.PubcenterServerId(AdType.Video); } }

        internal override bool IsVideoAvailable()
        {
            return (mFullscreenAd.State == InterstitialAdState.Ready);
        }

        internal override bool IsVideoPlaybackOngoing()
        {
            if (mFullscreenAd == null)
                return false;

            return (mFullscreenAd.State == InterstitialAdState.Showing);
        }

        internal override void Show()
        {
            if(mFullscreenAd.State == InterstitialAdState.Ready)
            {
                mFullscreenAd.Show();
            }
        }

        internal override void Close()
        {
            if(mFullscreenAd.State == InterstitialAdState.Showing)
            {
                 mFullscreenAd.Close();
                 // Closing ends the shown ad, so a fresh request is made right away.
                 mFullscreenAd.RequestAd(Microsoft.Advertising.WinRT.UI.AdType.Video, mApplicationId, mAdUnitId);
            }
        }

        private void FullscreenAd_AdReady(object sender, object e)
        {
			Log.Info("Ad is ready to be shown");

            // The flag is set through DiscardAfterLoad when the manager hides during a load; the
            // ad that then arrives is closed and not reported, and the flag is cleared so only
            // that one ad is dropped.
            if (!bDiscardAfterLoad)
            {
                OnLoaded();
            }
            else
            {
                bDiscardAfterLoad = false;
                mFullscreenAd.Close();
            }
        }

        private void FullscreenAd_Completed(object sender, object e)
        {
			Log.Info("Ad has been shown");

            OnFinished(false);
            mFullscreenAd.RequestAd(Microsoft.Advertising.WinRT.UI.AdType.Video, mApplicationId, mAdUnitId);
        }

        /// <summary>
        /// Errors while loading and while showing both arrive here and are both reported as loading
        /// failures, which makes the manager try its next provider.
        /// </summary>
        private void FullscreenAd_ErrorOccurred(object sender, AdErrorEventArgs e)
        {
			Log.Info("Error occured while trying to load or show the video ad");
            OnLoadingFailed();
        }

        private void FullscreenAd_Cancelled(object sender, object e)
        {
			Log.Info("Video ad was cancelled");
            OnFinished(true);
            mFullscreenAd.RequestAd(Microsoft.Advertising.WinRT.UI.AdType.Video, mApplicationId, mAdUnitId);
        }

        internal override void SetLogLevel(LogLevel level)
        {
            Log.LogLevel = level;
        }
    }
}
