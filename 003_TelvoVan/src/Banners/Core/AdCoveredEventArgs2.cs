using TelvoVan.Banners.Models;
using Windows.UI.Xaml;

namespace TelvoVan.Banners.Core
{
    internal sealed partial class AdCoveredEventArgs2 : IAdCoveredEventArgsClass
    {
        /// <summary>
        /// Names the element found covering the ad.
        /// </summary>
        public AdCoveredEventArgs2(FrameworkElement culpritElement)
        {
            CulpritElement = culpritElement;
        }
    }
}
