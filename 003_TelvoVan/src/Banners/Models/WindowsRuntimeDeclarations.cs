/*
 * Declares the Windows Runtime shapes of the banner ad model types. AdClickEventArgs and
 * BannerAdLoadedEventArgs each wrap one BannerAdInfo, BannerAdInfo holds the ad's fields, and the
 * internal AdCoveredState enum classifies why an ad is not seen. Each public class implements an
 * ExclusiveTo interface that lists its members. The two event-argument classes name factory
 * interfaces in ActivatableAttribute, while BannerAdInfo uses default activation. Every class is
 * marked agile and usable from any threading model.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace TelvoVan.Banners.Models
{
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(typeof(global::TelvoVan.Banners.Models.IAdClickEventArgsFactory), 167903238)]
    public sealed partial class AdClickEventArgs : global::TelvoVan.Banners.Models.IAdClickEventArgsClass, global::Windows.Foundation.IStringable
    {
        /// <summary>
        /// Get-only, so handlers cannot swap the clicked ad, but every property of the BannerAdInfo
        /// it points to still has a public setter.
        /// </summary>
        public global::TelvoVan.Banners.Models.BannerAdInfo Ad { get; }
    }
    /// <summary>
    /// Internal, so it is not part of the projected surface. DialogHelper gives InvalidSize,
    /// Transparent, OffScreen and ClosedWindow their own messages, and all other values share one
    /// generic message.
    /// </summary>
    internal enum AdCoveredState
    {
        InvalidSize = 0,
        Transparent = 1,
        OffScreen = 2,
        Covered = 3,
        Collapsed = 4,
        IsHitTestVisible = 5,
        FullyVisible = 6,
        ClosedWindow = 7,
    }
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(167903238)]
    public sealed partial class BannerAdInfo : global::TelvoVan.Banners.Models.IBannerAdInfoClass, global::Windows.Foundation.IStringable
    {
        /// <summary>
        /// Every property is read-write, so an ad object can be changed after it is created or
        /// filled from the server's response.
        /// </summary>
        public string Status { get; set; }
        public int SizedAdId { get; set; }
        public string AdType { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string Line3 { get; set; }
        public string Line4 { get; set; }
        public string ImageURL { get; set; }
        public string Url { get; set; }
        public string MarketplaceAppId { get; set; }
        public string Hash { get; set; }
        public long Time { get; set; }
        public bool ShowLogo { get; set; }
        public int W { get; set; }
        public int H { get; set; }
    }
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(typeof(global::TelvoVan.Banners.Models.IBannerAdLoadedEventArgsFactory), 167903238)]
    public sealed partial class BannerAdLoadedEventArgs : global::TelvoVan.Banners.Models.IBannerAdLoadedEventArgsClass, global::Windows.Foundation.IStringable
    {
        /// <summary>
        /// Get-only reference to the ad that was just loaded; its own properties remain settable.
        /// </summary>
        public global::TelvoVan.Banners.Models.BannerAdInfo NewAd { get; }
    }
    /// <summary>
    /// This is the factory named in AdClickEventArgs' ActivatableAttribute, and
    /// CreateAdClickEventArgs builds the arguments around one BannerAdInfo.
    /// </summary>
    [global::Windows.Foundation.Metadata.GuidAttribute(1721633685, 22470, 23410, 100, 110, 240, 136, 23, 250, 108, 140)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::TelvoVan.Banners.Models.AdClickEventArgs))]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    internal interface IAdClickEventArgsFactory
    {
        global::TelvoVan.Banners.Models.AdClickEventArgs CreateAdClickEventArgs(global::TelvoVan.Banners.Models.BannerAdInfo ad);
    }
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::TelvoVan.Banners.Models.AdClickEventArgs))]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    internal interface IAdClickEventArgsClass
    {
        /// <summary>
        /// Mirrors the class's Ad property; ExclusiveTo means only AdClickEventArgs implements this
        /// interface.
        /// </summary>
        global::TelvoVan.Banners.Models.BannerAdInfo Ad { get; }
    }
    /// <summary>
    /// The ad as the server sends it (GetAd), read by name with DataContractJsonSerializer;
    /// Status is "noAd" when the server has none.
    /// </summary>
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::TelvoVan.Banners.Models.BannerAdInfo))]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    internal interface IBannerAdInfoClass
    {
        /// <summary>
        /// The members match BannerAdInfo's properties one for one, in the same order, each with
        /// get and set.
        /// </summary>
        string Status { get; set; }
        int SizedAdId { get; set; }
        string AdType { get; set; }
        string Line1 { get; set; }
        string Line2 { get; set; }
        string Line3 { get; set; }
        string Line4 { get; set; }
        string ImageURL { get; set; }
        string Url { get; set; }
        string MarketplaceAppId { get; set; }
        string Hash { get; set; }
        long Time { get; set; }
        bool ShowLogo { get; set; }
        int W { get; set; }
        int H { get; set; }
    }
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::TelvoVan.Banners.Models.BannerAdLoadedEventArgs))]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    internal interface IBannerAdLoadedEventArgsClass
    {
        /// <summary>
        /// Mirrors NewAd on BannerAdLoadedEventArgs and is read-only for handlers.
        /// </summary>
        global::TelvoVan.Banners.Models.BannerAdInfo NewAd { get; }
    }
}
