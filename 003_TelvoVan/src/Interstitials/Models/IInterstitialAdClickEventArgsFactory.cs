/*
 * Declares the Windows Runtime factory interface that constructs InterstitialAdClickEventArgs for
 * a clicked interstitial ad.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Foundation.Metadata;

namespace TelvoVan.Interstitials.Models
{
    [Windows.Foundation.Metadata.Guid(0x0F67D6F1, 0xB3D4, 0x5491, 0x63, 0xBA, 0x36, 0x21, 0x4C, 0xB3, 0x57, 0x11)]
    [Version(0xA020006)]
    [ExclusiveTo(typeof(InterstitialAdClickEventArgs))]
    internal interface IInterstitialAdClickEventArgsFactory
    {
        /// <summary>
        /// Wraps the clicked ad in new event args, matching the class's constructor.
        /// </summary>
        InterstitialAdClickEventArgs CreateInterstitialAdClickEventArgs([In] InterstitialAdInfo ad);
    }
}
