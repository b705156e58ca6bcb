namespace Valrerex.AdSdk
{
    /// <summary>
    /// The kind of ad; each network maps it to its server id in Providers.
    /// </summary>
    public enum AdType
    {
        Banner,
        Interstitial,
        Video,
    }

    public delegate void InterstitialEventHandler();

    /// <summary>
    /// Values rise with detail; Disabled is zero, so an unset LogLevel defaults to Disabled.
    /// </summary>
    public enum LogLevel
    {
        Disabled = 0,
        Error = 1,
        Info = 2,
        Debug = 3,
    }

    public delegate void NewsAvailableHandler(string popupId, int newItems);

    public enum MicrosoftBannerSize
    {
        MicrosoftBannerSize_250_250,
        MicrosoftBannerSize_300_250,
        MicrosoftBannerSize_728_90,
        MicrosoftBannerSize_160_600,
        MicrosoftBannerSize_300_600,
        MicrosoftBannerSize_300_50,
        MicrosoftBannerSize_320_50,
        MicrosoftBannerSize_480_80,
        MicrosoftBannerSize_640_100,
    }

    /// <summary>
    /// Where a cross promotion is shown; the value is the server's promo_placement.
    /// </summary>
    public enum PromotionType
    {
        ON_STARTUP = 0,
    }

    public delegate void SettingsReceivedHandler();

    public delegate void VideoEventHandler();
}
