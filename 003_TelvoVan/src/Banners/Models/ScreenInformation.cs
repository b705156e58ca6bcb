/*
 * Screen metrics sent as request parameters by NetworkManager, which leaves out any field that is
 * zero.
 */
namespace TelvoVan.Banners.Models
{
    internal class ScreenInformation
    {
        public double Height { get; set; }
        public double Width { get; set; }
        public double Diagonal { get; set; }
        public double DPI { get; set; }
        public int ResolutionScale { get; set; }
    }
}
