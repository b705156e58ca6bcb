/*
 * Keeps at most one banner ad in a static slot, stamped with the time it was cached. Cache
 * overwrites the slot, IsAdAvailable and ValidInSeconds judge its age against a refresh interval
 * in seconds, and GetAd takes the ad out and empties the slot, so each cached ad is handed out
 * once.
 */
using TelvoVan.Banners.Models;
using System;

namespace TelvoVan.Banners.Core
{
    internal static class AdCacher
    {
        private static readonly object ThisLock = new object();

        private static CachedAd _cachedAd;

        /// <summary>
        /// Requires a cached ad, so check IsAdAvailable first; clearing under the lock keeps two
        /// callers from taking the same ad.
        /// </summary>
        public static BannerAdInfo GetAd()
        {
            lock (ThisLock)
            {
                var ad = _cachedAd.AdInfo;
                _cachedAd = null;
                return ad;
            }
        }

        public static void Cache(BannerAdInfo textAdInfo)
        {
            lock (ThisLock)
            {
                _cachedAd = new CachedAd {AdInfo = textAdInfo, CachedOn = DateTimeOffset.Now};
            }
        }

        public static bool IsAdAvailable(int refreshInterval)
        {
            // Reads the field once into a local so the null check and the expiry check use the
            // same object.
            var cachedAd = _cachedAd;
            if (cachedAd == null)
            {
                return false;
            }
            // An ad counts as available only until one second before the full interval ends: with
            // 30, an ad cached 29 seconds ago is already unavailable.
            var adExpirationDate = cachedAd.CachedOn.AddSeconds(refreshInterval - 1);
            return DateTimeOffset.Now.CompareTo(adExpirationDate) < 0;
        }

        public static int ValidInSeconds(int refreshInterval)
        {
            var expiration = _cachedAd.CachedOn.AddSeconds(refreshInterval).Subtract(DateTimeOffset.Now);
            // Truncates toward zero and clamps at zero: with 30 and 12.4 seconds elapsed, 17.6
            // becomes 17.
            var validInSeconds = (int)expiration.TotalSeconds;
            return validInSeconds <= 0 ? 0 : validInSeconds;
        }
    }
}
