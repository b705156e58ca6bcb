/*
 * Shows Microsoft Advertising banners through an AdControl. Each OnCreate builds a fresh control
 * at the size chosen in the constructor, with the control's own refresh turned off, so
 * BannerManager's timer decides when OnRefresh asks for the next ad. AdRefreshed reports a load,
 * and errors other than RefreshNotAllowed report a failure. OnClose unhooks both events and
 * removes the control from the container.
 */
using System;
using System.Collections.Generic;
using Microsoft.Advertising.WinRT.UI;
using Windows.Foundation;
using System.Globalization;
using Windows.UI.Xaml;


namespace Valrerex.AdSdk
{
    partial class MicrosoftBannerProvider : BannerProvider
    {
        private static readonly Log Log = new Log(nameof(MicrosoftBannerProvider));

        /// <summary>
        /// This map has the only sizes OnCreate accepts; any other MicrosoftBannerSize makes the lookup
        /// throw.
        /// </summary>
        private static readonly Dictionary<MicrosoftBannerSize, Size> SizeMap = new Dictionary<MicrosoftBannerSize, Size> {{MicrosoftBannerSize.MicrosoftBannerSize_250_250, new Size(250, 250)},
			{MicrosoftBannerSize.MicrosoftBannerSize_300_250, new Size(300, 250)},
			{MicrosoftBannerSize.MicrosoftBannerSize_728_90, new Size(728, 90)},
			{MicrosoftBannerSize.MicrosoftBannerSize_160_600, new Size(160, 600)},
			{MicrosoftBannerSize.MicrosoftBannerSize_300_600, new Size(300, 600)},
			{MicrosoftBannerSize.MicrosoftBannerSize_300_50, new Size(300, 50)},
			{MicrosoftBannerSize.MicrosoftBannerSize_320_50, new Size(320, 50)},
			{MicrosoftBannerSize.MicrosoftBannerSize_480_80, new Size(480, 80)},
			{MicrosoftBannerSize.MicrosoftBannerSize_640_100, new Size(640, 100)},
        };

        private string mApplicationId;
        private string mBannerId;
        private AdControl mAdControl;
        private MicrosoftBannerSize mSize;

        internal MicrosoftBannerProvider(string applicationId, string adUnitId, MicrosoftBannerSize size)
        {
            mApplicationId = applicationId;
            mBannerId = adUnitId;
            mSize = size;
        }

        internal override string AdServerId
        {
            get
            {
                return Providers.PubcenterServerId(AdType.Banner);
            }
        }

        /// <summary>
        /// False before OnCreate and after OnClose, when no control exists.
        /// </summary>
        internal override bool IsVisible() {
            if (mAdControl == null)
            {
                return false;
            }
            return mAdControl.Visibility == Visibility.Visible;
        }

        protected override void OnCreate()
        {
            Size size = SizeMap[mSize];
            Log.Debug("OnCreate");
            // CountryOrRegion takes the current region's two-letter ISO code, and the width and
            // height come from the SizeMap entry.
            mAdControl = new AdControl
            {
                AdUnitId = mBannerId,
                ApplicationId = mApplicationId,
                Width = size.Width,
                Height = size.Height,
                CountryOrRegion = RegionInfo.CurrentRegion.TwoLetterISORegionName,
                IsAutoRefreshEnabled = false // No built-in refresh timer; use our own.
            };
            // Handlers are attached before the first Refresh so that its result reaches OnLoaded
            // or OnFailed.
            mAdControl.AdRefreshed += AdControl_AdRefreshed;
            mAdControl.ErrorOccurred += AdControl_ErrorOccurred;

            AddControl(mAdControl);
            mAdControl.Refresh();// Request an ad immediately.
        }

        /// <summary>
        /// The new ad arrives through AdRefreshed, and the manager then shows and counts it.
        /// </summary>
        protected override void OnRefresh()
        {
            mAdControl.Refresh();
        }

        protected override void OnShow()
        {
            mAdControl.Visibility = Visibility.Visible;
        }

        protected override void OnPause()
        {
            mAdControl.Visibility = Visibility.Collapsed;
        }

        protected override void OnResume()
        {
            mAdControl.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// OnCreate builds a new control each time, so this one is unhooked and dropped.
        /// </summary>
        protected override void OnClose()
        {
            if (mAdControl == null) return;
            mAdControl.AdRefreshed -= AdControl_AdRefreshed;
            mAdControl.ErrorOccurred -= AdControl_ErrorOccurred;
            RemoveControl(mAdControl);
            mAdControl = null;
        }

        private void AdControl_AdRefreshed(object sender, RoutedEventArgs e)
        {
            Log.Debug("AdRefreshed");
            OnLoaded();
        }

        private void AdControl_ErrorOccurred(object sender, AdErrorEventArgs e)
        {
            Log.Error("ErrorOccured; error={0}, code={1}", e.ErrorMessage, e.ErrorCode.ToString());
            // RefreshNotAllowed is not reported as a failure, so the manager keeps this provider
            // and the ad already on screen. The timer that is already armed still drives the next
            // refresh or rotation.
            if (e.ErrorCode == Microsoft.Advertising.ErrorCode.RefreshNotAllowed)
            {
                Log.Info("Microsoft refreshNotAllowed-error: Show anyway since we still have old ad");
            }
            else
            {
                OnFailed();
            }
        }
    }
}
