using System.Runtime.InteropServices;
using Windows.Foundation.Metadata;

namespace TelvoVan.Banners.Models
{
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(167903238u)]
    [Activatable(typeof(IBannerAdLoadedEventArgsFactory), 167903238u)]
    internal sealed partial class BannerAdLoadedEventArgs2 : IBannerAdLoadedEventArgsClass
    {
        /// <summary>
        /// Holds the newly loaded ad for the loaded event.
        /// </summary>
        public BannerAdLoadedEventArgs2([In]BannerAdInfo2 newAd)
        {
            NewAd = newAd;
        }
    }
}
