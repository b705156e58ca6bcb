// Stand-in for Windows.Graphics.Display: one fixed landscape screen of 1280x720 pixels at scale 1.0 (96 dpi).
using Windows.Foundation;

namespace Windows.Graphics.Display
{
    [global::System.Flags]
    public enum DisplayOrientations { None = 0, Landscape = 1, Portrait = 2, LandscapeFlipped = 4, PortraitFlipped = 8 }

    public enum ResolutionScale { Invalid = 0, Scale100Percent = 100, Scale120Percent = 120, Scale140Percent = 140, Scale150Percent = 150, Scale160Percent = 160, Scale180Percent = 180, Scale200Percent = 200 }

    public sealed partial class DisplayInformation
    {
        private static readonly DisplayInformation display = new DisplayInformation();

        public static DisplayInformation GetForCurrentView() => display;

        /// <summary>The orientations the app asks for; the fixed screen does not turn.</summary>
        public static DisplayOrientations AutoRotationPreferences { get; set; }

        public DisplayOrientations CurrentOrientation => DisplayOrientations.Landscape;
        public double RawPixelsPerViewPixel => 1.0;
        public ResolutionScale ResolutionScale => ResolutionScale.Scale100Percent;
        public float LogicalDpi => 96f;
        /// <summary>
        /// A fixed 15.3 inches; Windows reports the panel's own size, or null when that is not
        /// known.
        /// </summary>
        public double? DiagonalSizeInInches => 15.3;
        public uint ScreenWidthInRawPixels => 1280;
        public uint ScreenHeightInRawPixels => 720;

        public event TypedEventHandler<DisplayInformation, object> OrientationChanged;
    }
}
