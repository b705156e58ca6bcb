/*
 * Event data for a clicked banner ad; the constructor stores the given ad in the Ad property.
 */
using System.Runtime.InteropServices;
using Windows.Foundation.Metadata;

namespace TelvoVan.Banners.Models
{
    [Version(167903238u)]
    [Activatable(typeof(IAdClickEventArgsFactory), 167903238u)]
    public sealed partial class AdClickEventArgs : IAdClickEventArgsClass
    {
        public AdClickEventArgs([In]BannerAdInfo ad)
        {
            Ad = ad;
        }
    }
}
