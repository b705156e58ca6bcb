/*
 * Adapts the Microsoft Advertising InterstitialAd to the InterstitialProvider contract and asks
 * for video interstitials. The constructor attaches the ad events and sends the first request at
 * once, so an ad may already be Ready when Load is called. Load and Show act on the ad's State.
 * After a showing is completed, cancelled or closed, a new request is sent so another ad is being
 * fetched.
 */
using Microsoft.Advertising.WinRT.UI;
using System.Globalization;

namespace Valrerex.AdSdk
{
    internal class MicrosoftInterstitialProvider : InterstitialProvider
    {
        private static readonly Log Log = new Log("Microsoft Interstitial Provider");

        private InterstitialAd mFullscreenAd;
        private string mApplicationId;
        private string mAdUnitId;

        internal override string AdServerId => Providers.PubcenterServerId(AdType.Interstitial);

        internal MicrosoftInterstitialProvider(string appId, string adUnitId)
        {
            Log.Info("Initializing Microsoft Interstitial Provider");

            mFullscreenAd = new InterstitialAd();
            mFullscreenAd.AdReady += FullscreenAd_AdReady;
            mFullscreenAd.ErrorOccurred += FullscreenAd_ErrorOccurred;
            mFullscreenAd.Completed += FullscreenAd_Completed;
            mFullscreenAd.Cancelled += FullscreenAd_Cancelled;
            // The country is the current system region as a two-letter code.
            mFullscreenAd.CountryOrRegion = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            mApplicationId = appId;
            mAdUnitId = adUnitId;

            mFullscreenAd.RequestAd(Microsoft.Advertising.WinRT.UI.AdType.Video, mApplicationId, mAdUnitId);
        }

        internal override void Close()
        {
            // Only an ad that is showing gets closed. In any other state the call does nothing.
            if (mFullscreenAd.State == InterstitialAdState.Showing)
            {
                mFullscreenAd.Close();
                mFullscreenAd.RequestAd(Microsoft.Advertising.WinRT.UI.AdType.Video, mApplicationId, mAdUnitId);
            }
        }

        internal override void Load()
        {
            Log.Info("Load interstitial with values {0} {1}", mApplicationId, mAdUnitId);
            Log.Info("Current state {0}", mFullscreenAd.State.ToString());

            // If an ad is already Ready, loading reports success at once instead of sending
            // another request.
            if (mFullscreenAd.State == InterstitialAdState.Ready)
                OnLoaded();
            else
                mFullscreenAd.RequestAd(Microsoft.Advertising.WinRT.UI.AdType.Video, mApplicationId, mAdUnitId);
        }

        internal override void Show()
        {
            // Show does nothing unless an ad is Ready, and no failure is reported.
            if (mFullscreenAd.State == InterstitialAdState.Ready)
                mFullscreenAd.Show();
        }

        private void FullscreenAd_AdReady(object sender, object e)
        {
            Log.Info("Ad is ready to be shown");

            // Check Close was called after Load (and before we got the Ready event)
            // If it was, just close the ad right away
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

            // A watched ad reports false. The cancel handler below reports true to the same
            // callback.
            OnFinished(false);
            mFullscreenAd.RequestAd(Microsoft.Advertising.WinRT.UI.AdType.Video, mApplicationId, mAdUnitId);
        }

        private void FullscreenAd_ErrorOccurred(object sender, AdErrorEventArgs e)
        {
            Log.Info("Error occurred while trying to load or show the interstitial");

            // No new request is sent here. A later Load call sends one.
            OnFailed();
        }

        private void FullscreenAd_Cancelled(object sender, object e)
        {
            Log.Info("Interstitial was canceled");

            OnFinished(true);
            mFullscreenAd.RequestAd(Microsoft.Advertising.WinRT.UI.AdType.Video, mApplicationId, mAdUnitId);
        }
    }
}
