/*
 * Collects the current view's screen size in raw pixels, logical DPI, resolution scale and
 * diagonal into a new ScreenInformation. Raw-pixel dimensions are read directly when
 * UniversalApiContract 3 is present. Otherwise, or if that path throws, they are estimated from
 * the window bounds times the raw-pixels-per-view-pixel ratio. GetForCurrentView and
 * Window.Current need a current view, so this runs on a UI thread.
 */
namespace TelvoVan.Common.Core
{
    internal static class DisplayManager
    {
        public static TelvoVan.Banners.Models.ScreenInformation GetScreenInformation()
        {
            Windows.Graphics.Display.DisplayInformation displayInformation = Windows.Graphics.Display.DisplayInformation.GetForCurrentView();

            TelvoVan.Banners.Models.ScreenInformation result = new Banners.Models.ScreenInformation();
            try
            {
                if (Windows.Foundation.Metadata.ApiInformation.IsApiContractPresent("Windows.Foundation.UniversalApiContract", 3))
                {
                    result.Width = displayInformation.ScreenWidthInRawPixels;
                    result.Height = displayInformation.ScreenHeightInRawPixels;
                }
                else
                {
                    Windows.Foundation.Rect bounds = Windows.UI.Xaml.Window.Current.Bounds;

                    // The fallback measures the window, not the screen: bounds of 1280 x 720 view
                    // pixels at a ratio of 1.5 give 1920 x 1080.
                    double scale = Windows.Graphics.Display.DisplayInformation.GetForCurrentView().RawPixelsPerViewPixel;
                    result.Width = scale * bounds.Width;
                    result.Height = scale * bounds.Height;
                }
            }
            catch
            {
                Windows.Foundation.Rect bounds = Windows.UI.Xaml.Window.Current.Bounds;

                double scale = Windows.Graphics.Display.DisplayInformation.GetForCurrentView().RawPixelsPerViewPixel;
                result.Width = scale * bounds.Width;
                result.Height = scale * bounds.Height;
            }

            result.DPI = displayInformation.LogicalDpi;
            // ResolutionScale enum values equal their percentages, so Scale150Percent stores 150.
            result.ResolutionScale = (int)displayInformation.ResolutionScale;

            // The diagonal is nullable when the display cannot report it; Diagonal then keeps its
            // default.
            if (displayInformation.DiagonalSizeInInches != null)
            {
                result.Diagonal = (double)displayInformation.DiagonalSizeInInches;
            }

            return result;
        }
    }
}
