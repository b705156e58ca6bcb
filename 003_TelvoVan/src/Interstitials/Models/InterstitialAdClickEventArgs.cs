/*
 * Defines the event data for a click on an interstitial ad, built through
 * IInterstitialAdClickEventArgsFactory. It holds the clicked ad in a get-only property that the
 * constructor sets once.
 */
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace TelvoVan.Interstitials.Models
{
    [Activatable(typeof(IInterstitialAdClickEventArgsFactory), 0xA020006)]
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(0xA020006)]
    public sealed class InterstitialAdClickEventArgs : IInterstitialAdClickEventArgsClass, global::Windows.Foundation.IStringable
    {
        /// <summary>
        /// The ad is stored exactly as passed, including null, without checks.
        /// </summary>
        public InterstitialAdClickEventArgs([In] InterstitialAdInfo ad)
        {
            Ad = ad;
        }

        public InterstitialAdInfo Ad { get; }

        /// <summary>
        /// Gives the type name, not the ad's details.
        /// </summary>
        string global::Windows.Foundation.IStringable.ToString() => GetType().FullName;
    }

    [ExclusiveTo(typeof(InterstitialAdClickEventArgs))]
    [Version(0xA020006)]
    internal interface IInterstitialAdClickEventArgsClass
    {
        InterstitialAdInfo Ad { get; }
    }
}
