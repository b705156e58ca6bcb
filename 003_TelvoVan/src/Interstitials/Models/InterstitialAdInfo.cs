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
        public extern InterstitialAdInfo();

        extern string global::Windows.Foundation.IStringable.ToString();
    }
}
