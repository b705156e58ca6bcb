/*
 * Defines the event data raised when an interstitial ad has loaded, built through
 * IInterstitialAdLoadedEventArgsFactory. The constructor stores the loaded ad once in the get-only
 * NewAd property.
 */
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace TelvoVan.Interstitials.Models
{
    [Activatable(typeof(IInterstitialAdLoadedEventArgsFactory), 0xA020006)]
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(0xA020006)]
    public sealed class InterstitialAdLoadedEventArgs : IInterstitialAdLoadedEventArgsClass, global::Windows.Foundation.IStringable
    {
        /// <summary>
        /// The ad is stored without checks, so NewAd may be null.
        /// </summary>
        public InterstitialAdLoadedEventArgs([In] InterstitialAdInfo newAd)
        {
            NewAd = newAd;
        }

        public InterstitialAdInfo NewAd { get; }

        /// <summary>
        /// Returns the full type name only.
        /// </summary>
        string global::Windows.Foundation.IStringable.ToString() => GetType().FullName;
    }

    [ExclusiveTo(typeof(InterstitialAdLoadedEventArgs))]
    [Version(0xA020006)]
    internal interface IInterstitialAdLoadedEventArgsClass
    {
        InterstitialAdInfo NewAd { get; }
    }
}
