/*
 * Lists the instance operations the game can call on the ad manager: configuration (staging,
 * package name, log level, default provider priorities, per-network provider registration),
 * startup through Initialize with an app version, server setting lookups, banner, interstitial and
 * video control, news timestamps, cross-promotion, connectivity checks and device details. The
 * load and show methods return void, and the interstitial, video, news and settings outcomes are
 * exposed as the events at the end.
 */
using Windows.UI.Xaml.Controls;

namespace Valrerex.AdSdk
{
    /// <summary>
    /// The instance members of AdManager that the game calls.
    /// </summary>
    public interface IAdManagerClass
    {
        void ClearData();
        /// <summary>
        /// Takes one ad type and any number of strings in order, so a call can pass the names
        /// inline or hand over an existing array.
        /// </summary>
        void SetDefaultPriority(AdType type, params string[] list);
        void UseStaging(bool use);
        void OverridePackageName(string newPackage);
        void SetLogLevel(LogLevel level);
        void Initialize(int appVersion);
        /// <summary>
        /// Both setting lookups take a caller-supplied default alongside the setting name.
        /// </summary>
        int GetIntSetting(string name, int defaultValue);
        string GetStringSetting(string name, string defaultValue);
        void SetAdFree();
        void ShowBanners();
        void HideBanners();
        void SetBannerBlock(bool block);
        void LoadInterstitial();
        void ShowInterstitial();
        bool CanDisplayVideoAds();
        bool IsDisplayingVideoAds();
        void LoadVideo();
        void LoadAndPlayVideo();
        void ShowVideo();
        void NewsRead();
        void NewsPopupShown();
        int GetNewsReadTimestamp();
        int GetNewsShownTimestamp();
        string ServerUrl { get; }
        string GetPackageName();
        string GetDeviceFamily();
        string GetDeviceArchitecture();
        bool HasInternetAccess();
        void SkipAd(AdType type);
        bool IsCrossPromotionOpen();
        void ShowCrosspromotion(int placement);
        void SimulateNetwork(bool networkOn);
        /// <summary>
        /// Registration signatures differ per network: Smaato takes integer publisher and ad-space
        /// ids, TelvoVan banners take an explicit height, Microsoft banners a size enum, and only
        /// the AdDeals methods take a Panel.
        /// </summary>
        void AddMicrosoftBannerProvider(string applicationId, string adUnitId, MicrosoftBannerSize size);
        void AddMicrosoftInterstitialProvider(string applicationId, string adUnitId);
        void AddMicrosoftVideoProvider(string applicationId, string adUnitId);
        void AddTelvoVanBannerProvider(string appKey, string adUnitId, int height);
        void AddTelvoVanInterstitialProvider(string appKey, string adUnitId);
        void AddSmaatoBannerProvider(int publisherId, int adSpaceId, SmaatoBannerSize size);
        void AddSmaatoInterstitialProvider(int publisherId, int adSpaceId);
        void AddZentezaVideoProvider(string appId);
        void AddAdDealsInterstitialProvider(Panel panel, string appId, string appKey);
        void AddAdDealsVideoProvider(Panel panel, string appId, string appKey);

        /// <summary>
        /// Interstitial events share one delegate type and video events another; video reports
        /// loading and playback failures separately, while interstitials have a single
        /// InterstitialFailed.
        /// </summary>
        event InterstitialEventHandler InterstitialLoaded;
        event InterstitialEventHandler InterstitialFinished;
        event InterstitialEventHandler InterstitialCancelled;
        event InterstitialEventHandler InterstitialFailed;
        event VideoEventHandler VideoLoaded;
        event VideoEventHandler VideoFinished;
        event VideoEventHandler VideoCancelled;
        event VideoEventHandler VideoLoadingFailed;
        event VideoEventHandler VideoPlaybackFailed;
        event NewsAvailableHandler NewsDataAvailable;
        event SettingsReceivedHandler SettingsReceived;
    }
}
