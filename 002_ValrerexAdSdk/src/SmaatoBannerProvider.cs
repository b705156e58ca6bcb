/*
 * Wraps the Smaato SomaAdViewer control as a banner provider for the base class lifecycle. The
 * constructor fixes a pixel size. OnCreate builds the viewer hidden, adds it to the provider's
 * container and starts it. The viewer's events are turned into the base class's OnLoaded,
 * OnClicked and OnFailed callbacks. Show, pause and resume only toggle visibility. OnClose stops
 * ads, detaches handlers, removes the control and drops the viewer, so every later lifecycle call
 * returns early on the null check.
 */
using System;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using SOMAW10;

namespace Valrerex.AdSdk
{
    /// <summary>
    /// Each member's digits give width by height in pixels, which SetSize turns into the viewer's
    /// size.
    /// </summary>
    public enum SmaatoBannerSize
    {
        SmaatoBannerSize_120_600 = 0,
        SmaatoBannerSize_300_250 = 1,
        SmaatoBannerSize_728_90 = 2,
    }

    class SmaatoBannerProvider : BannerProvider
    {
        private static readonly Log Log = new Log("SmaatoBannerProvider");
        int mPublisherId;
        int mAdSpaceId;
        int mWidth;
        int mHeight;
        SmaatoBannerSize mSize;
        SomaAdViewer mAdViewer;

        internal SmaatoBannerProvider(int publisherId, int adSpaceId, SmaatoBannerSize size)
        {
            mPublisherId = publisherId;
            mAdSpaceId = adSpaceId;
            SetSize(size);
        }

        /// <summary>
        /// Any value outside the three members, such as (SmaatoBannerSize)7, falls to 728 by 90 and
        /// records 728_90 in mSize rather than the passed value. The stored size only takes effect
        /// when OnCreate builds the viewer, so calling this afterwards does not resize an existing
        /// viewer.
        /// </summary>
        internal void SetSize(SmaatoBannerSize size)
        {
            switch (size)
            {
                case SmaatoBannerSize.SmaatoBannerSize_120_600:
                    mWidth = 120;
                    mHeight = 600;
                    mSize = size;
                    return;
                case SmaatoBannerSize.SmaatoBannerSize_300_250:
                    mWidth = 300;
                    mHeight = 250;
                    mSize = size;
                    return;
                case SmaatoBannerSize.SmaatoBannerSize_728_90:
                    mWidth = 728;
                    mHeight = 90;
                    mSize = size;
                    return;
                default:
                    mWidth = 728;
                    mHeight = 90;
                    mSize = SmaatoBannerSize.SmaatoBannerSize_728_90;
                    return;
            }
        }

        /// <summary>
        /// Always "smaato", since the banner type is passed.
        /// </summary>
        internal override string AdServerId { get { return Providers.SmaatoServerId(AdType.Banner); } }

        internal override bool IsVisible()
        {
            // The viewer is null before OnCreate and after OnClose, and both count as not visible.
            if (mAdViewer == null) return false;
            return mAdViewer.Visibility == Windows.UI.Xaml.Visibility.Visible;
        }

        protected override void OnCreate()
        {
            mAdViewer = new SomaAdViewer();
            mAdViewer.Pub = mPublisherId;
            mAdViewer.Adspace = mAdSpaceId;
            mAdViewer.PopupAd = false;
            mAdViewer.AdInterval = Int32.MaxValue; // Don't refresh automatically
            mAdViewer.Visibility = Windows.UI.Xaml.Visibility.Collapsed; // Hide at first
            mAdViewer.Width = mWidth;
            mAdViewer.Height = mHeight;
            // The requested image size matches the control size; both are replaced with the ad
            // space size once an ad arrives.
            mAdViewer.imageWidth = mWidth;
            mAdViewer.imageHeight = mHeight;
            mAdViewer.Format = SomaAd.FormatRequested.Image;
            mAdViewer.NewAdAvailable += AdViewer_NewAdAvailable;
            mAdViewer.AdClick += AdViewer_AdClick;
            mAdViewer.AdError += AdViewer_AdError;

            AddControl(mAdViewer);

            mAdViewer.StartAds();
        }

        /// <summary>
        /// Automatic refresh is turned off in OnCreate, so a new ad is fetched only when the base
        /// class asks for one here.
        /// </summary>
        protected override void OnRefresh()
        {
            Log.Debug("OnRefresh");
            if (mAdViewer == null) return;
            mAdViewer.StartAds();
        }

        protected override void OnShow()
        {
            Log.Debug("OnShow");
            if (mAdViewer == null) return;
            mAdViewer.Visibility = Windows.UI.Xaml.Visibility.Visible;
        }

        protected override void OnPause()
        {
            Log.Debug("OnPause");
            if (mAdViewer == null) return;
            mAdViewer.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
        }

        protected override void OnResume()
        {
            Log.Debug("OnResume");
            if (mAdViewer == null) return;
            mAdViewer.Visibility = Windows.UI.Xaml.Visibility.Visible;
        }

        protected override void OnClose()
        {
            Log.Debug("OnClose");
            if (mAdViewer == null) return;
            // Handlers are removed before the viewer is dropped, so events raised after close no
            // longer reach OnLoaded, OnClicked or OnFailed for this provider.
            mAdViewer.StopAds();
            mAdViewer.NewAdAvailable -= AdViewer_NewAdAvailable;
            mAdViewer.AdClick -= AdViewer_AdClick;
            mAdViewer.AdError -= AdViewer_AdError;

            RemoveControl(mAdViewer);

            mAdViewer = null;
        }

        /// <summary>
        /// The control takes the size the SDK reports for the ad space, replacing the requested
        /// size. For example, a 300 by 250 request whose reported space is 320 by 50 ends up 320 by
        /// 50. The viewer stays collapsed until OnShow makes it visible.
        /// </summary>
        private void AdViewer_NewAdAvailable(object sender, EventArgs e)
        {
            Log.Debug("NewAdAvailable");
            mAdViewer.Height = mAdViewer.AdSpaceHeight;
            mAdViewer.Width = mAdViewer.AdSpaceWidth;
            mAdViewer.imageWidth = mAdViewer.AdSpaceWidth;
            mAdViewer.imageHeight = mAdViewer.AdSpaceHeight;
            OnLoaded();
        }

        private void AdViewer_AdClick(object sender, EventArgs e)
        {
            Log.Debug("AdClick");
            OnClicked();
        }

        private void AdViewer_AdError(object sender, string ErrorCode, string ErrorDescription)
        {
            Log.Error("AdError, code={0}, description={1}", ErrorCode, ErrorDescription);
            OnFailed();
        }
    }
}
