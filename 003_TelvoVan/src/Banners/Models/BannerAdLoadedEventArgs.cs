/*
 * Event data for a newly loaded banner ad; the constructor keeps the passed ad in NewAd for
 * handlers to read.
 */
using System.Runtime.InteropServices;
using Windows.Foundation.Metadata;

namespace TelvoVan.Banners.Models
{
    [Version(167903238u)]
    [Activatable(typeof(IBannerAdLoadedEventArgsFactory), 167903238u)]
    public sealed partial class BannerAdLoadedEventArgs : IBannerAdLoadedEventArgsClass
    {
        public BannerAdLoadedEventArgs([In]BannerAdInfo newAd)
        {
            NewAd = newAd;
        }
    }
}
