/*
 * A sealed, activatable banner ad type whose only constructor here takes no arguments and does
 * nothing.
 */
using Windows.Foundation.Metadata;

namespace TelvoVan.Banners.Models
{
    [Version(167903238u)]
    [Activatable(167903238u)]
    public sealed partial class BannerAdInfo : IBannerAdInfoClass
    {
        public BannerAdInfo()
        {}
    }
}
