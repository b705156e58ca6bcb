/*
 * Declares the Windows Runtime factory interface that constructs InterstitialAdLoadedEventArgs
 * around a newly loaded interstitial ad.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Foundation.Metadata;

namespace TelvoVan.Interstitials.Models
{
    [Windows.Foundation.Metadata.Guid(0x94EEACAF, 0xA33F, 0x5060, 0x67, 0xBF, 0x9E, 0x26, 0x5E, 0x47, 0x5D, 0x68)]
    [Version(0xA020006)]
    [ExclusiveTo(typeof(InterstitialAdLoadedEventArgs))]
    internal interface IInterstitialAdLoadedEventArgsFactory
    {
        /// <summary>
        /// Matches the public constructor that takes newAd.
        /// </summary>
        InterstitialAdLoadedEventArgs CreateInterstitialAdLoadedEventArgs([In] InterstitialAdInfo newAd);
    }
}
