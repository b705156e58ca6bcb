using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace TelvoVan.Interstitials.Models
{
    /// <summary>
    /// Activation goes through IInterstitialAdLoadedEventArgsFactory; the constructor signature
    /// must match it exactly.
    /// </summary>
    [Activatable(typeof(IInterstitialAdLoadedEventArgsFactory), 0xA020006)]
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(0xA020006)]
    public sealed class InterstitialAdLoadedEventArgs : IInterstitialAdLoadedEventArgsClass, global::Windows.Foundation.IStringable
    {
        public extern InterstitialAdLoadedEventArgs([In] InterstitialAdInfo newAd);

        extern string global::Windows.Foundation.IStringable.ToString();
    }
}
