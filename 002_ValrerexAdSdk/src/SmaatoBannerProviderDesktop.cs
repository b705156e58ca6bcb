/*
 * Provides a second Smaato banner provider that fetches ads with the non-visual SomaAd object and
 * renders them in a WebView. OnCreate creates the WebView once and reuses it across create and
 * close cycles, then makes a fresh SomaAd and requests an ad. NewAdAvailable checks the status and
 * ad type, sizes the WebView to the ad space and reports loaded or failed. Content is put into the
 * WebView only in OnShow, from the image URI or the rich media markup. OnClose hides and removes
 * the WebView and disposes the SomaAd but keeps the WebView for the next OnCreate.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using SOMAW10;

namespace Valrerex.AdSdk
{

    class SmaatoBannerProviderDesktop : BannerProvider
    {
        private static readonly Log Log = new Log("SmaatoBannerProvider 2");
        int mPublisherId;
        int mAdSpaceId;
        int mWidth;
        int mHeight;
        SmaatoBannerSize mSize;
        SomaAd mAdViewer;
        /// <summary>
        /// The container outlives OnClose; only mAdViewer is cleared there.
        /// </summary>
        WebView mAdContainer;

        internal SmaatoBannerProviderDesktop(int publisherId, int adSpaceId, SmaatoBannerSize size)
        {
            mPublisherId = publisherId;
            mAdSpaceId = adSpaceId;
            SetSize(size);
        }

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

        internal override string AdServerId { get { return Providers.SmaatoServerId(AdType.Banner); } }

        internal override bool IsVisible()
        {
            // Both objects must exist. After OnClose the WebView remains but the viewer is null,
            // so this returns false.
            if (mAdViewer == null || mAdContainer == null) return false;
            return mAdContainer.Visibility == Visibility.Visible;
        }

        protected override void OnCreate()
        {
            // The WebView and its handlers are set up only the first time, so a later OnCreate
            // does not subscribe Tapped and PointerPressed twice. A reused WebView keeps its last
            // size and content.
            if (mAdContainer == null)
            {
                mAdContainer = new WebView();
                mAdContainer.Tapped += AdContainer_Tapped;
                mAdContainer.PointerPressed += AdContainer_PointerPressed;
                mAdContainer.Visibility = Windows.UI.Xaml.Visibility.Collapsed; // Hide at first
                mAdContainer.Width = mWidth;
                mAdContainer.Height = mHeight;
            }
            // AddControl runs on every OnCreate, including for the reused container that OnClose
            // removed.
            AddControl(mAdContainer);

            mAdViewer = new SomaAd();
            mAdViewer.Pub = mPublisherId;
            mAdViewer.Adspace = mAdSpaceId;
            mAdViewer.AdInterval = 300000;
            mAdViewer.Format = SomaAd.FormatRequested.Image;
            mAdViewer.NewAdAvailable += AdViewer_NewAdAvailable;
            mAdViewer.GetAdError += AdViewer_AdError;
            // The result comes back through NewAdAvailable or GetAdError, which end in OnLoaded or
            // OnFailed.
            mAdViewer.GetAd();
        }

        protected override void OnRefresh()
        {
            Log.Debug("OnRefresh - Smaato uses internal refresh counter");
            if (mAdViewer == null) return;
            mAdViewer.GetAd();
        }

        protected override void OnShow()
        {
            Log.Debug("OnShow");
            if (mAdViewer == null || mAdContainer == null) return;
            // An image ad navigates to its URI, and a rich media ad loads its markup as a string.
            // Any other type leaves the WebView's current content in place, but the container is
            // still made visible.
            if (mAdViewer.AdType == "IMG")
            {
                mAdContainer.Navigate(new Uri(mAdViewer.AdImageUri));
            }
            else if (mAdViewer.AdType == "RICHMEDIA")
            {
                mAdContainer.NavigateToString(mAdViewer.MediaData);
            }
            mAdContainer.Visibility = Windows.UI.Xaml.Visibility.Visible;
        }

        protected override void OnPause()
        {
            Log.Debug("OnPause");
            if (mAdViewer == null || mAdContainer == null) return;
            mAdContainer.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
        }

        protected override void OnResume()
        {
            Log.Debug("OnResume");
            if (mAdViewer == null || mAdContainer == null) return;
            mAdContainer.Visibility = Windows.UI.Xaml.Visibility.Visible;
        }

        protected override void OnClose()
        {
            Log.Debug("OnClose");
            // If OnCreate never ran, nothing happens. The WebView is not set to null, so the next
            // OnCreate reuses it.
            if (mAdViewer == null || mAdContainer == null) return;
            mAdContainer.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
            RemoveControl(mAdContainer);

            mAdViewer.NewAdAvailable -= AdViewer_NewAdAvailable;
            mAdViewer.GetAdError -= AdViewer_AdError;

            // The viewer is disposed only after its handlers are detached.
            mAdViewer.Dispose();
            mAdViewer = null;
        }

        private void AdViewer_NewAdAvailable(object sender, EventArgs e)
        {
            Log.Debug("NewAdAvailable with status: "+ mAdViewer.Status);
            // A status of "error" is treated as a failure regardless of the ad type.
            if (mAdViewer.Status == "error")
            {
                OnFailed();
            }

            else if(mAdViewer.AdType == "IMG")
            {
                mAdContainer.Width = mAdViewer.AdSpaceWidth;
                mAdContainer.Height = mAdViewer.AdSpaceHeight;
                OnLoaded();
            }
            else if(mAdViewer.AdType == "RICHMEDIA")
            {
                mAdContainer.Width = mAdViewer.AdSpaceWidth;
                mAdContainer.Height = mAdViewer.AdSpaceHeight;
                OnLoaded();
            }

            else
            {
                OnFailed();
            }
        }

        /// <summary>
        /// Both PointerPressed and Tapped call OnClicked, so a single touch that raises both events
        /// reports two clicks.
        /// </summary>
        private void AdContainer_PointerPressed(object sender, Windows.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            Log.Debug("AdPressed");
            OnClicked();
        }

        private void AdContainer_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            Log.Debug("AdTapped");
            OnClicked();
        }

        private void AdViewer_AdError(object sender, string ErrorCode, string ErrorDescription)
        {
            Log.Error("AdError, code={0}, description={1}", ErrorCode, ErrorDescription);
            OnFailed();
        }
    }
}
