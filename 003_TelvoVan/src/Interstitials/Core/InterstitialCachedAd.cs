using TelvoVan.Interstitials.Models;
using Windows.UI.Xaml.Media.Imaging;

namespace TelvoVan.Interstitials.Core
{
    /// <summary>
    /// An interstitial paired with its loaded image.
    /// </summary>
    internal class InterstitialCachedAd
    {
        public InterstitialAdInfo AdInfo { get; set; }
        public BitmapImage Image { get; set; }
    }
}
