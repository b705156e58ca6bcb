/*
 * Thin adapter over the Smaato SOMA interstitial. Load, Show and Close pass straight through to
 * the SDK ad, which is set up with the publisher and ad-space numbers. Only the new-ad and error
 * events reach the base class, as loaded and failed. Clicks are only logged.
 */
using SOMAW10;
using System;
using Windows.UI.Xaml.Controls;

namespace Valrerex.AdSdk
{
    internal class SmaatoInterstitialProvider : InterstitialProvider
    {
        private static readonly Log Log = new Log("SmaatoInterstitialProvider");
        private SomaInterstitialAd mInterstitial;

        internal override string AdServerId => Providers.SmaatoServerId(AdType.Interstitial);

        internal SmaatoInterstitialProvider(int publisherId, int adSpaceId)
        {
            // Pub and Adspace are set once here, and every later load uses the same pair.
            mInterstitial = new SomaInterstitialAd() { Pub = publisherId, Adspace = adSpaceId };
            mInterstitial.NewAdAvailable += Interstitial_NewAdAvailable;
            mInterstitial.AdClick += Interstitial_AdClick;
            mInterstitial.AdError += Interstitial_AdError;
        }

        internal override void Load()
        {
            mInterstitial.LoadInterstitial();
        }

        internal override void Show()
        {
            mInterstitial.ShowInterstitial();
        }

        internal override void Close()
        {
            mInterstitial.CloseInterstitial();
        }

        private void Interstitial_NewAdAvailable(object sender, EventArgs e)
        {
            Log.Debug("NewAdAvailable");

            OnLoaded();
        }

        private void Interstitial_AdClick(object sender, EventArgs e)
        {
            Log.Debug("AdClick");
        }

        private void Interstitial_AdError(object sender, string ErrorCode, string ErrorDescription)
        {
            // The SDK's error code and description are logged, but the base class is told only
            // that something failed.
            Log.Debug("AdError; code={0}, description={1}", ErrorCode, ErrorDescription);

            OnFailed();
        }
    }
}
