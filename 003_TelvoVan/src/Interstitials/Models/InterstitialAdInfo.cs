using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace TelvoVan.Interstitials.Models
{
    /// <summary>
    /// Default activation with no factory, so the parameterless constructor is the only way to
    /// create it.
    /// </summary>
    [Activatable(0xA020006)]
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(0xA020006)]
    public sealed class InterstitialAdInfo : IInterstitialAdInfoClass, global::Windows.Foundation.IStringable
    {
        /// <summary>
        /// The ad as the server sends it (GetAd), read by name with DataContractJsonSerializer;
        /// Status is "noAd" when the server has none.
        /// </summary>
        public string Status { get; set; }
        public int SizedAdId { get; set; }
        public string ImageURL { get; set; }
        public string Url { get; set; }
        public string Hash { get; set; }
        public long Time { get; set; }

        string global::Windows.Foundation.IStringable.ToString() => GetType().FullName;
    }

    [ExclusiveTo(typeof(InterstitialAdInfo))]
    [Version(0xA020006)]
    internal interface IInterstitialAdInfoClass
    {
        string Status { get; set; }
        int SizedAdId { get; set; }
        string ImageURL { get; set; }
        string Url { get; set; }
        string Hash { get; set; }
        long Time { get; set; }
    }
}
