using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace TelvoVan.Interstitials.Models
{
    /// <summary>
    /// Activation goes through IInterstitialAdClickEventArgsFactory; the constructor signature must
    /// match it exactly.
    /// </summary>
    [Activatable(typeof(IInterstitialAdClickEventArgsFactory), 0xA020006)]
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(0xA020006)]
    public sealed class InterstitialAdClickEventArgs : IInterstitialAdClickEventArgsClass, global::Windows.Foundation.IStringable
    {
        public extern InterstitialAdClickEventArgs([In] InterstitialAdInfo ad);

        extern string global::Windows.Foundation.IStringable.ToString();
    }
}
