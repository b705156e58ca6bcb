using TelvoVan.Interstitials.Models;
using Windows.UI.Xaml.Media.Imaging;

namespace TelvoVan.Interstitials.Core
{
    /// <summary>
    /// Holds at most one interstitial with its image, shared by all instances; caching another
    /// replaces it, and reading it takes it out.
    /// </summary>
    internal static class InterstitialAdCacher
    {
        private static readonly object ThisLock = new object();

        private static InterstitialCachedAd _cachedAd;

        public static InterstitialCachedAd GetAd()
        {
            lock (ThisLock)
            {
                var ad = _cachedAd;
                _cachedAd = null;
                return ad;
            }
        }

        public static void Cache(InterstitialAdInfo adInfo, BitmapImage image)
        {
            lock (ThisLock)
            {
                _cachedAd = new InterstitialCachedAd { AdInfo = adInfo, Image = image };
            }
        }

        public static bool IsAdAvailable()
        {
            return _cachedAd != null;
        }
    }
}
