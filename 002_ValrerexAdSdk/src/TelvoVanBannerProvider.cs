/*
 * Shows TelvoVan banners through a TelvoVan.AdControl that loads and refreshes ads on its own. The
 * control is built on the first OnCreate and kept afterwards, so OnClose only hides and removes
 * it, and a later OnCreate puts the same control back. Its events map onto the base class:
 * AdLoaded to OnLoaded, NoAd and AdLoadingError outside test mode to OnFailed, and AdClick to
 * OnClicked.
 */
using System;
using TelvoVan.Banners.Core;
using TelvoVan.Banners.Models;
using TelvoVan.Common.Models;
using Windows.UI.Xaml;

namespace Valrerex.AdSdk
{
    internal partial class TelvoVanBannerProvider : BannerProvider
    {
        private static readonly Log Log = new Log(nameof(TelvoVanBannerProvider));

        private TelvoVan.AdControl mAdController;
        private string mAdUnitId;
        private string mAppKey;
        private bool mTestMode;
        private int mHeightForBanner;

        internal TelvoVanBannerProvider(string appKey, string adUnitId, int height)
        {
            Log.Info("Constructor");
            mAppKey = appKey;
            mAdUnitId = adUnitId;
            mTestMode = false;
            // If either value is "test", the control runs in test mode, and loading errors then no
            // longer count as failures.
            if (appKey == "test" || adUnitId == "test")
            {
                mTestMode = true;
            }
            mHeightForBanner = height;
        }

        internal override string AdServerId
        {
            get
            {
                return Providers.TelvoVanServerId(AdType.Banner);
            }
        }

        internal override bool IsVisible()
        {
            if (mAdController == null)
            {
                return false;
            }
            return mAdController.Visibility == Visibility.Visible;
        }

        protected override void OnCreate()
        {
            if (mAdController == null)
            {
                mAdController = new TelvoVan.AdControl();
                mAdController.AdUnitId = mAdUnitId;
                mAdController.AppKey = mAppKey;
                mAdController.IsTest = mTestMode;
                // The banner keeps a 6:1 shape, so a height of 50 gives a 300 × 50 control.
                mAdController.Width = mHeightForBanner * 6;
                mAdController.Height = mHeightForBanner;
                mAdController.AdLoaded += AdController_AdLoaded;
                mAdController.AdLoadingError += AdController_AdLoadingError;
                mAdController.AdClick += AdController_AdClick;
                mAdController.NoAd += AdController_NoAd;
                mAdController.AdCovered += AdController_AdCovered;
                // The control refreshes itself every 60 s (it counts seconds), the same as the
                // manager's rotation interval.
                mAdController.RefreshInterval = 60;
                AddControl(mAdController);
                mAdController.Visibility = Visibility.Visible;
            }
            else
            {
                mAdController.Visibility = Visibility.Visible;
                AddControl(mAdController);
                OnLoaded();
            }
        }

        /// <summary>
        /// No request is made here. Instead it counts a show and restarts the visible-time clock as
        /// Show would, so CanRefresh still reaches the show limit and BannerManager rotates to the
        /// next provider.
        /// </summary>
        protected override void OnRefresh()
        {
            Log.Info("TelvoVan has internal refreshInterval. It will be used");
            mTimesShown++;
            mStartedShowing = DateTime.Now;
        }

        protected override void OnShow()
        {
            if (mAdController.Visibility != Visibility.Visible)
            {
                mAdController.Visibility = Visibility.Visible;
            }
        }

        protected override void OnPause()
        {
            mAdController.Visibility = Visibility.Collapsed;
        }

        protected override void OnResume()
        {
            mAdController.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The control and its handlers are kept, since OnCreate reuses it.
        /// </summary>
        protected override void OnClose()
        {
            if (mAdController == null) return;
            mAdController.Visibility = Visibility.Collapsed;
            RemoveControl(mAdController);
        }

        private void AdController_NoAd(object sender, NoAdEventArgs e)
        {
            Log.Info("AdController_NoAd");
            // Having no ad counts as a failure, so the manager retries or moves to another
            // provider.
            OnFailed();
        }

        private void AdController_AdClick(object sender, AdClickEventArgs e)
        {
            Log.Info("AdController_AdClick");
            OnClicked();
        }

        /// <summary>
        /// In test mode errors are only logged, so the test ad stays up and the manager keeps this
        /// provider.
        /// </summary>
        private void AdController_AdLoadingError(object sender, AdLoadingErrorEventArgs e)
        {
            if (!mTestMode)
            {
                Log.Info("AdController_AdLoadingError");
                Log.Error(e.Error.ToString());
                OnFailed();
            }
            else
            {
                Log.Info("AdController_AdLoadingError - But we are using test mode, keep ad on anyway");
                Log.Error(e.Error.ToString());
            }
        }

        private void AdController_AdLoaded(object sender, BannerAdLoadedEventArgs e)
        {
            Log.Info("AdController_AdLoaded");
            OnLoaded();
        }

        /// <summary>
        /// Being covered is only logged and changes nothing in the rotation.
        /// </summary>
        private void AdController_AdCovered(object sender, AdCoveredEventArgs e)
        {
            Log.Info("AdController_AdCovered");
        }

    }
}
