using Windows.Foundation.Metadata;

namespace TelvoVan.Banners.Models
{
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(167903238u)]
    [Activatable(167903238u)]
    internal sealed class BannerAdInfo2 : IBannerAdInfoClass
    {
        /// <summary>
        /// Activatable with no arguments; fields are set after creation.
        /// </summary>
        public BannerAdInfo2()
        {}
    }
}
