/*
 * Declares the public Windows Runtime surface of the TelvoVan library and the internal enums
 * behind it. TelvoVanClient is a static facade. Its Status property and both Initialize overloads
 * forward to TelvoVanClientImpl and convert between the public and internal enums by numeric cast,
 * so each public enum keeps the same names and values as its internal pair. AdControl,
 * TelvoVanClient and InterstitialAd each have an ExclusiveTo interface listing their instance
 * members. InterstitialAd is created through a factory that takes an ad unit id and, optionally, a
 * test flag.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace TelvoVan
{
    /// <summary>
    /// Internal counterpart of TelvoVanInitializationStatus; the numeric values must stay equal to
    /// the public enum's values for casts between them.
    /// </summary>
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    internal enum InitializationState
    {
        NOT_INITIALIZED = 0,
        IN_PROGRESS = 1,
        INITIALIZED = 2,
    }
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    internal enum CampaignFilterMode
    {
        /// <summary>
        /// CampaignIdReportingMode values are cast to this enum, so 0 and 1 must line up with that
        /// public enum.
        /// </summary>
        AllCampaigns = 0,
        ContainingTelvoVanSubstring = 1,
    }
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(167903238)]
    public sealed partial class AdControl : global::Windows.UI.Xaml.Controls.Control, global::TelvoVan.IAdControlClass, global::Windows.Foundation.IStringable
    {
    }
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.StaticAttribute(typeof(global::TelvoVan.ITelvoVanClientStatic), 167903238)]
    public sealed partial class TelvoVanClient : global::TelvoVan.ITelvoVanClientClass, global::Windows.Foundation.IStringable
    {
        public static global::TelvoVan.TelvoVanInitializationStatus Status
        {
            // Plain numeric cast, so a stored IN_PROGRESS (1) reads back as the public IN_PROGRESS
            // (1). Enum casts do not validate, so a value outside 0 to 2 would pass through
            // unchanged.
            get { return (global::TelvoVan.TelvoVanInitializationStatus)TelvoVanClientImpl.Status; }
            // Writes straight to TelvoVanClientImpl.Status with no check, overwriting whatever
            // state was last recorded there.
            set { TelvoVanClientImpl.Status = (global::TelvoVan.InitializationState)value; }
        }
        public static void Initialize(string appKey) => TelvoVanClientImpl.Initialize(appKey);
        /// <summary>
        /// ContainingTelvoVanSubstring (1) becomes CampaignFilterMode.ContainingTelvoVanSubstring
        /// (1) by the same kind of numeric cast.
        /// </summary>
        public static void Initialize(string appKey, global::TelvoVan.CampaignIdReportingMode campaignIdReportingMode) =>
            TelvoVanClientImpl.Initialize(appKey, (global::TelvoVan.CampaignFilterMode)campaignIdReportingMode);
    }
    /// <summary>
    /// Public initialization state exposed through TelvoVanClient.Status; values 0 to 2 mirror
    /// InitializationState.
    /// </summary>
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    public enum TelvoVanInitializationStatus
    {
        NOT_INITIALIZED = 0,
        IN_PROGRESS = 1,
        INITIALIZED = 2,
    }
    /// <summary>
    /// Selects which campaign ids are reported, either every campaign or only those containing the
    /// TelvoVan substring; passed to the two-argument Initialize.
    /// </summary>
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    public enum CampaignIdReportingMode
    {
        AllCampaigns = 0,
        ContainingTelvoVanSubstring = 1,
    }
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(typeof(global::TelvoVan.IInterstitialAdFactory), 167903238)]
    public sealed partial class InterstitialAd : global::TelvoVan.IInterstitialAdClass, global::Windows.Foundation.IStringable
    {
    }
    /// <summary>
    /// Lists AdControl's projected members: five events, each an EventHandler with a TelvoVan
    /// argument type, and nine read-write properties.
    /// </summary>
    [global::Windows.Foundation.Metadata.GuidAttribute(2521647464, 130, 21223, 82, 113, 161, 33, 137, 241, 34, 49)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::TelvoVan.AdControl))]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    internal interface IAdControlClass
    {
        event global::System.EventHandler<global::TelvoVan.Banners.Models.AdClickEventArgs> AdClick;
        event global::System.EventHandler<global::TelvoVan.Common.Models.NoAdEventArgs> NoAd;
        event global::System.EventHandler<global::TelvoVan.Banners.Models.BannerAdLoadedEventArgs> AdLoaded;
        /// <summary>
        /// Handlers receive AdCoveredEventArgs, whose CulpritElement is the FrameworkElement the
        /// arguments were created with.
        /// </summary>
        event global::System.EventHandler<global::TelvoVan.Banners.Core.AdCoveredEventArgs> AdCovered;
        event global::System.EventHandler<global::TelvoVan.Common.Models.AdLoadingErrorEventArgs> AdLoadingError;
        bool IsAnimationEnabled { get; set; }
        bool AutoSize { get; set; }
        bool CollapseOnError { get; set; }
        string AdSize { get; set; }
        bool ResetConfig { get; set; }
        string AdUnitId { get; set; }
        string AppKey { get; set; }
        bool IsTest { get; set; }
        int RefreshInterval { get; set; }
    }
    /// <summary>
    /// Empty because every TelvoVanClient member is static and declared on ITelvoVanClientStatic.
    /// </summary>
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::TelvoVan.TelvoVanClient))]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    internal interface ITelvoVanClientClass
    {
    }
    /// <summary>
    /// Static members of TelvoVanClient. Status is settable, so it reflects what was last assigned
    /// or computed.
    /// </summary>
    [global::Windows.Foundation.Metadata.GuidAttribute(274778616, 24545, 23693, 100, 48, 218, 22, 145, 46, 229, 144)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::TelvoVan.TelvoVanClient))]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    internal interface ITelvoVanClientStatic
    {
        global::TelvoVan.TelvoVanInitializationStatus Status { get; set; }
        /// <summary>
        /// OverloadAttribute gives each overload a distinct Windows Runtime name, Initialize1 and
        /// Initialize2, because Windows Runtime metadata needs unique names for overloads of the
        /// same arity or for languages that cannot overload.
        /// </summary>
        [global::Windows.Foundation.Metadata.OverloadAttribute("Initialize1")]
        void Initialize(string appKey);
        [global::Windows.Foundation.Metadata.OverloadAttribute("Initialize2")]
        void Initialize(string appKey, global::TelvoVan.CampaignIdReportingMode campaignIdReportingMode);
    }
    [global::Windows.Foundation.Metadata.GuidAttribute(4253547405, 6408, 21614, 108, 43, 77, 169, 206, 146, 15, 77)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::TelvoVan.InterstitialAd))]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    internal interface IInterstitialAdClass
    {
        /// <summary>
        /// Close is the only member InterstitialAd exposes through this interface.
        /// </summary>
        void Close();
    }
    [global::Windows.Foundation.Metadata.GuidAttribute(2876776411, 59692, 23175, 95, 99, 71, 241, 134, 85, 209, 209)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::TelvoVan.InterstitialAd))]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    internal interface IInterstitialAdFactory
    {
        /// <summary>
        /// CreateInterstitialAd1 takes only the ad unit id, and CreateInterstitialAd2 also takes
        /// isTest; the Overload names keep them distinct in the same way as Initialize.
        /// </summary>
        [global::Windows.Foundation.Metadata.OverloadAttribute("CreateInterstitialAd1")]
        global::TelvoVan.InterstitialAd CreateInterstitialAd(string adUnitId);
        [global::Windows.Foundation.Metadata.OverloadAttribute("CreateInterstitialAd2")]
        global::TelvoVan.InterstitialAd CreateInterstitialAd(string adUnitId, bool isTest);
    }
}
