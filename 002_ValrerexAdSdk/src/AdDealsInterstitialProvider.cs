/*
 * Adapts an AdDeals popup ad to the interstitial provider contract. The constructor initializes
 * the SDK. Load fetches a popup ad once and either reports it ready or starts caching it. Show
 * hooks the close and failure events before displaying the ad, and either outcome drops the ad so
 * the next Load fetches a new one.
 */
using AdDealsUniversalSDKW81.Views.UserControls;
namespace Valrerex.AdSdk
{
	using System;
	using Windows.UI.Xaml.Controls;

	class AdDealsInterstitialProvider : InterstitialProvider
	{
        private static readonly Log Log = new Log("AdDeals Interstitial Provider");
        
		override internal string AdServerId => Providers.AdDealsServerId(AdType.Interstitial);

		AdDealsPopupAd mAd;

		internal AdDealsInterstitialProvider(Panel panel, string appId, string appKey)
		{
			AdDealsSdk.Initialize(panel, appId, appKey);
		}

		override internal void Close()
		{
		}

		override internal async void Load()
		{
			Log.Info("Caching interstitial.");
			// The ad object and its cache handlers are set up only once per ad. Repeated Loads
			// then only check the cache or re-cache.
			if (mAd == null)
			{
				mAd = await AdDealsSdk.GetInterstitial();
				mAd.CacheAdSuccess += Ad_CachedAdSuccess;
				mAd.CacheAdFailed += Ad_CacheAdFailed;
			}

			if (mAd.IsCachedAdAvailable())
			{
				OnLoaded();
			}
			else
			{
				mAd.CacheAd();
			}
		}

		override internal async void Show()
		{
			Log.Info("Showing interstitial.");
			var ad = mAd;
			ad.AdClosed += Ad_AdClosed;
			ad.ShowAdFailed += Ad_ShowAdFailed;
			ad.ShowAd();
		}

		void AdFinished(bool success)
		{
			mAd = null;
			// A failed show is reported as cancelled and a normal close as finished.
			OnFinished(!success);
		}

		void Ad_CachedAdSuccess(object sender, EventArgs e)
		{
			Log.Info("Caching interstitial succeded.");
			OnLoaded();
		}

		void Ad_CacheAdFailed(object sender, EventArgs e)
		{
			Log.Error("Caching ad failed!");
			OnFailed();
		}

		void Ad_AdClosed(object sender, EventArgs e)
		{
			AdFinished(true);
		}

		void Ad_ShowAdFailed(object sender, EventArgs e)
		{
			AdFinished(false);
		}
	}
}
