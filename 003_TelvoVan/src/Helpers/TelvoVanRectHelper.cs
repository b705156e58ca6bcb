/*
 * Tests whether one rectangle lies inside another, allowing the inner one to overhang each edge by
 * less than a tenth of its own width or height.
 */
using Windows.Foundation;

namespace TelvoVan.Helpers
{
    static class TelvoVanRectHelper
    {
        private const double ApproximationErrorMargin = 0.1;

        public static bool IsRectInsideRectApprox(Rect outerRectangle, Rect innerRectangle)
        {
            // Example: outer X 0, width 100, inner X -5, width 100 gives 0 < 5 and 110 > 95, so
            // the rectangle counts as inside; the comparisons are strict.
            return (outerRectangle.X < innerRectangle.X + innerRectangle.Width * ApproximationErrorMargin) &&
                   (outerRectangle.Y < innerRectangle.Y + innerRectangle.Height * ApproximationErrorMargin) &&
                   (outerRectangle.X + outerRectangle.Width + innerRectangle.Width * ApproximationErrorMargin > innerRectangle.X + innerRectangle.Width) &&
                   (outerRectangle.Y + outerRectangle.Height + innerRectangle.Height * ApproximationErrorMargin > innerRectangle.Y + innerRectangle.Height);
        }
    }
}
