/*
 * Size math for ads: NormalizeSize scales a box up to cover a target while keeping its aspect
 * ratio, and AutoSize fits the largest 6:1 box.
 */
using Windows.Foundation;

namespace TelvoVan.Helpers
{
    static class AdControlSizeHelper
    {
        /// <summary>
        /// Widens first, then heightens, and never shrinks: inner 300x50 (ratio 6) in outer 480x100
        /// becomes 480x80, then 600x100.
        /// </summary>
        public static Size NormalizeSize(Size InnerSize, Size OuterSize)
        {
            var ar = InnerSize.Width / InnerSize.Height;

            if (InnerSize.Width < OuterSize.Width)
            {
                InnerSize.Width = OuterSize.Width;
                InnerSize.Height = InnerSize.Width / ar;
            }
            if (InnerSize.Height < OuterSize.Height)
            {
                InnerSize.Height = OuterSize.Height;
                InnerSize.Width = InnerSize.Height * ar;
            }
            return InnerSize;
        }

        /// <summary>
        /// Outer 480x800 gives 480x80; outer 1200x100, shorter than 1200/6, gives 600x100.
        /// </summary>
        public static Size AutoSize(Size OuterSize)
        {
            Size result = new Size();
            if (OuterSize.Height >= OuterSize.Width / 6)
            {
                result.Width = OuterSize.Width;
                result.Height = OuterSize.Width / 6;
            }
            else
            {
                result.Width = OuterSize.Height * 6;
                result.Height = OuterSize.Height;
            }
            return result;
        }
    }
}
