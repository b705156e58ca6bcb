/*
 * Pairs a banner ad with the time it was cached.
 */
using System;

namespace TelvoVan.Banners.Models
{
    internal class CachedAd
    {
        public DateTimeOffset CachedOn { get; set; }
        public BannerAdInfo AdInfo { get; set; }
    }
}
