/*
 * Wraps a TelvoVan InterstitialAd as an interstitial provider. The constructor initializes the
 * client, creates a single ad and wires its events. Load reports success at once when a fresh ad
 * is already available. The SDK events map to the manager callbacks, with loading errors and
 * no-fill both reported as failures and a close reported as finished.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using TelvoVan;
using TelvoVan.Interstitials.Models;
using TelvoVan.Common.Models;

namespace Valrerex.AdSdk
{
	class TelvoVanInterstitialProvider : InterstitialProvider
	{
        private static readonly Log Log = new Log("TelvoVanInterstitialProvider");
        
		InterstitialAd mFullscreenAd;

		internal TelvoVanInterstitialProvider(string appKey, string adUnitId)
		{
			Log.Info("Initializing TelvoVanInterstitialProvider");
			TelvoVanClient.Initialize(appKey);

			// The app key "test" selects the InterstitialAd overload that takes a true second
			// argument. Any other key uses the single-argument constructor.
			if (appKey == "test")
			{
				mFullscreenAd = new InterstitialAd(adUnitId, true);
			}
			else
			{
				mFullscreenAd = new InterstitialAd(adUnitId);
			}
			
			mFullscreenAd.AdClicked += FullscreenAd_AdClicked;
			mFullscreenAd.AdLoaded += FullscreenAd_AdLoaded;
			mFullscreenAd.AdClosed += FullscreenAd_AdClosed;
			mFullscreenAd.AdLoadingError += FullscreenAd_AdLoadingError;
			mFullscreenAd.NoAd += FullscreenAd_NoAd;
		}

		override internal void Load()
		{
			Log.Info("Load Interstitial");
			if (mFullscreenAd.IsFreshInterstitialAvailable)
			{
				OnLoaded();
				return;
			}
			mFullscreenAd.LoadAdAsync();
		}

		override internal string AdServerId => Providers.TelvoVanServerId(AdType.Interstitial);

		override internal void Show()
		{
			// The ad is shown only when a fresh one is available. Otherwise nothing is displayed
			// and no callback follows.
			if (mFullscreenAd.IsFreshInterstitialAvailable)
			{
				mFullscreenAd.ShowAdAsync();
			}
		}

		override internal void Close()
		{
			mFullscreenAd.Close();
		}

		void FullscreenAd_AdLoadingError(object sender, AdLoadingErrorEventArgs e)
		{
			Log.Debug("Loading error");
			OnFailed();
		}

		void FullscreenAd_AdClosed(object sender, InterstitialAdLoadedEventArgs e)
		{
			Log.Debug("Ad is closed");
			// TelvoVan close always counts as a completed, not cancelled, interstitial.
			OnFinished(false);
		}

		void FullscreenAd_AdLoaded(object sender, InterstitialAdLoadedEventArgs e)
		{
			Log.Debug("Ad is loaded");
			OnLoaded();
		}

		/// <summary>
		/// Clicks are only logged and are not forwarded to the manager.
		/// </summary>
		void FullscreenAd_AdClicked(object sender, InterstitialAdClickEventArgs e)
		{
			Log.Debug("Ad has been clicked");
		}

		/// <summary>
		/// No-fill is treated the same as a loading error, so the manager moves on to the next
		/// provider.
		/// </summary>
		void FullscreenAd_NoAd(object sender, NoAdEventArgs e)
		{
			Log.Debug("No ad to load");
			OnFailed();
		}
	}
}
