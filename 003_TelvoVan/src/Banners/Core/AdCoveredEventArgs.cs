/*
 * Event data that carries one FrameworkElement, exposed as CulpritElement, implementing
 * IAdCoveredEventArgsClass.
 */
using TelvoVan.Banners.Models;
using Windows.UI.Xaml;

namespace TelvoVan.Banners.Core
{
    public sealed partial class AdCoveredEventArgs : IAdCoveredEventArgsClass
    {
        public AdCoveredEventArgs(FrameworkElement culpritElement)
        {
            CulpritElement = culpritElement;
        }
    }
}
