/*
 * Declares the Windows Runtime factory interface that lets the runtime construct
 * BannerAdLoadedEventArgs from a loaded ad.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Foundation.Metadata;

namespace TelvoVan.Banners.Models
{
    [Windows.Foundation.Metadata.Guid(0x73B4FFEB, 0x712F, 0x5C53, 0x65, 0x82, 0xFD, 0xE8, 0x4B, 0xBA, 0xD5, 0x8C)]
    [Version(0xA020006)]
    [ExclusiveTo(typeof(BannerAdLoadedEventArgs))]
    internal interface IBannerAdLoadedEventArgsFactory
    {
        /// <summary>
        /// Runtime callers go through this method to build the event args around newAd.
        /// </summary>
        BannerAdLoadedEventArgs CreateBannerAdLoadedEventArgs([In] BannerAdInfo newAd);
    }
}
