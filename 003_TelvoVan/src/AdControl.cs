/*
 * Implements a templated XAML banner ad control. Its dependency properties configure a network
 * manager and a refresh timer, and OnLoaded copies them into shared control settings, fetches
 * installation info and then requests the first ad. Each loading-timer tick either reuses an ad
 * from AdCacher or requests one through BannerNetworkManager. ShowAd sizes the ad frame, snapshots
 * the previous ad for a slide transition, and fills either the four text lines or the image.
 * Showing a freshly fetched ad starts a one-second logging timer that checks window state,
 * visibility, placement, opacity, size and obstruction, and logs the impression once all of them
 * pass.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using TelvoVan.Banners.Core;
using TelvoVan.Banners.Models;
using TelvoVan.Common.Core;
using TelvoVan.Common.Models;
using TelvoVan.Helpers;
using Windows.ApplicationModel;
using Windows.Foundation.Metadata;
using Windows.Graphics.Display;
using Windows.System.Profile;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Shapes;
// ReSharper disable FieldCanBeMadeReadOnly.Local
// ReSharper disable UnusedParameter.Local

namespace TelvoVan
{
    /// <summary>
    /// TelvoVanUWP Ad Control
    /// </summary>
    public sealed partial class AdControl : Control, IAdControlClass
    {
        /// <summary>
        /// Read by OnAdLoadingError: when true, any loading or visibility error collapses the
        /// control, and while it is collapsed GetNewAdAsync makes no request.
        /// </summary>
        internal static readonly DependencyProperty CollapseOnErrorProperty = DependencyProperty.Register(
            "CollapseOnError", typeof(bool), typeof(AdControl), new PropertyMetadata(false));

        /// <summary>
        /// Changing it re-runs UpdateAdLayout, which stretches the ad uniformly only when this is
        /// true and the control is at least the ad frame's size.
        /// </summary>
        internal static readonly DependencyProperty AutoSizeProperty = DependencyProperty.Register(
            "AutoSize", typeof(bool), typeof(AdControl), new PropertyMetadata(true, OnAutoSizeChanged));

        /// <summary>
        /// AdSize, AppKey, AdUnitId and IsTest share OnNetworkPropertyChanged, which copies all
        /// four onto the network manager whenever any one of them changes.
        /// </summary>
        internal static readonly DependencyProperty AdSizeProperty = DependencyProperty.Register(
            "AdSize", typeof(string), typeof(AdControl), new PropertyMetadata(string.Empty, OnNetworkPropertyChanged));

        /// <summary>
        /// Only read in OnLoaded, where true switches both orientations and mobile creatives on in
        /// the shared settings.
        /// </summary>
        internal static readonly DependencyProperty ResetConfigProperty = DependencyProperty.Register(
            "ResetConfig", typeof(bool), typeof(AdControl), new PropertyMetadata(false));

        internal static readonly DependencyProperty AppKeyProperty = DependencyProperty.Register(
            "AppKey", typeof(string), typeof(AdControl), new PropertyMetadata("", OnNetworkPropertyChanged));

        internal static readonly DependencyProperty AdUnitIdProperty = DependencyProperty.Register(
            "AdUnitId", typeof(string), typeof(AdControl), new PropertyMetadata("0", OnNetworkPropertyChanged));

        internal static readonly DependencyProperty IsTestProperty = DependencyProperty.Register(
            "IsTest", typeof(bool), typeof(AdControl), new PropertyMetadata(false, OnNetworkPropertyChanged));

        /// <summary>
        /// When false, ShowAd skips the mirror snapshot and the slide transition and just draws the
        /// text frame border.
        /// </summary>
        internal static readonly DependencyProperty IsAnimationEnabledProperty = DependencyProperty.Register(
            "IsAnimationEnabled", typeof(bool), typeof(AdControl), new PropertyMetadata(true));

        /// <summary>
        /// The default value reaches the loading timer through the constructor; only later changes
        /// run OnRefreshIntervalChanged, which enforces the 20-second floor.
        /// </summary>
        internal static readonly DependencyProperty RefreshIntervalProperty = DependencyProperty.Register(
            "RefreshInterval", typeof(int), typeof(AdControl), new PropertyMetadata(DefaultRefreshInterval, OnRefreshIntervalChanged));

        private const int DefaultRefreshInterval = 60;
        /// <summary>
        /// Floor applied by OnRefreshIntervalChanged; any smaller requested value is replaced by
        /// this one.
        /// </summary>
        private const int MinimalRefreshInterval = 20;
        /// <summary>
        /// Set by GetNewAdAsync when the shown ad came from AdCacher; UseNewAd then skips
        /// re-caching and LogAdImpression skips the impression check, and both reset it to false.
        /// </summary>
        private bool _cachedAdUsed = false;
        private readonly BannerNetworkManager _networkManager;
        private readonly ActionManager _actionManager;

        //store ad information
        private BannerAdInfo _currentAdInfo;
        /// <summary>
        /// Receives the Url and MarketplaceAppId of an incoming ad when ShowAd keeps the previous
        /// ad's values on _currentAdInfo.
        /// </summary>
        private BannerAdInfo _nextAdInfo;

        /// <summary>
        /// Started in OnLoaded and stopped in OnUnloaded; each tick calls GetNewAdAsync.
        /// </summary>
        private DispatcherTimer _loadingTimer = null;
        /// <summary>
        /// Started by LogAdImpression; its tick stops it once the control is collapsed or the ad is
        /// found fully visible.
        /// </summary>
        private DispatcherTimer _loggingTimer = null;
        /// <summary>
        /// Created with a two-second interval by InitializeAnimationClickTimer.
        /// </summary>
        private DispatcherTimer _animationClickTimer = null;

        //containters
        private Border _textAdFrame;
        /// <summary>
        /// Template parts filled by GetUIElements; the as casts leave a field null when its part is
        /// missing from the template.
        /// </summary>
        private Panel _mainAdPanel;
        private TextBlock _line1;
        private TextBlock _line2;
        private TextBlock _line3;
        private TextBlock _line4;
        private Border _mainBorder;
        private Image _telvoVanLogo;
        private Image _imageAd;
        /// <summary>
        /// Passed to ObstructionDetector for the covered check; tinted only in design mode with
        /// IsTest on.
        /// </summary>
        private Border _visibilityCheckMarker1;
        private Border _visibilityCheckMarker2;
        private TextBlock _visibilityCheckWarningText;
        private Border _transparentBorder;
        private Viewbox _mainViewbox;
        private Grid _dynamicGrid;
        /// <summary>
        /// Filled with _mirrorImageBrush, a bitmap of the previous ad, and slid down out of view
        /// during the transition.
        /// </summary>
        private Rectangle _mirrorAd;
        private ImageBrush _mirrorImageBrush = null;
        /// <summary>
        /// Starts false and is changed only by Current_Activated, so GetUsability reports
        /// ClosedWindow until the window raises Activated, unless a later check records another
        /// failure.
        /// </summary>
        private bool IsWindowActivated { get; set; }

        private const double EpsilonForSizeComparison = 1.0;

        /// <summary>
        /// The managers are built before any event can fire, so the callbacks and handlers can
        /// reach _networkManager. The timers are created here but only started by OnLoaded and
        /// LogAdImpression. Window.Current must exist, so construction has to happen on a thread
        /// that has a current window.
        /// </summary>
        public AdControl()
        {
            DefaultStyleKey = typeof(AdControl);
            _networkManager = new BannerNetworkManager(new HttpClient());
            _actionManager = new ActionManager();
            // A new ad every RefreshInterval seconds; the impression check runs every second
            // once an ad is shown, until it passes.
            _loadingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(RefreshInterval) };
            _loadingTimer.Tick += OnLoadingTimerTick;
            _loggingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _loggingTimer.Tick += OnLoggingTimerTick;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            SizeChanged += OnSizeChanged;
            LayoutUpdated += AdControl_LayoutUpdated;
            GotFocus += AdControl_GotFocus;
            LostFocus += AdControl_LostFocus;
            KeyDown += AdControl_KeyDown;
            // Window resizes re-run UpdateAdLayout, and activation changes feed IsWindowActivated.
            Window.Current.SizeChanged += Current_SizeChanged;
            Window.Current.Activated += Current_Activated;
            // Orientation changes update ViewMode on the installation info once OnLoaded has
            // fetched it.
            DisplayInformation.GetForCurrentView().OrientationChanged += AdControl_OrientationChanged;
        }

        #region Events
        /// <summary>
        /// Occurs when the ad control detected error while tried to display an ad.
        /// </summary>
        public event EventHandler<AdCoveredEventArgs> AdCovered;
        /// <summary>
        /// Occurs when no ad is returned by the server.
        /// </summary>
        public event EventHandler<NoAdEventArgs> NoAd;
        /// <summary>
        /// Occurs when the ad control successfully retrieved and displays an ad.
        /// </summary>
        public event EventHandler<BannerAdLoadedEventArgs> AdLoaded;
        /// <summary>
        /// Occurs when an error occured while getting an ad from the server.
        /// </summary>
        public event EventHandler<AdLoadingErrorEventArgs> AdLoadingError;
        /// <summary>
        /// Occurs when the user clicks on the ad.
        /// </summary>
        public event EventHandler<AdClickEventArgs> AdClick;
        #endregion

        #region New Ad request setup
        /// <summary>
        /// Refresh interval in seconds
        /// </summary>
        public int RefreshInterval
        {
            get { return (int)GetValue(RefreshIntervalProperty); }
            set { SetValue(RefreshIntervalProperty, value); }
        }
        #endregion

        public bool CollapseOnError
        {
            get { return (bool) GetValue(CollapseOnErrorProperty); }
            set { SetValue(CollapseOnErrorProperty, value); }
        }

        public bool AutoSize
        {
            get { return (bool)GetValue(AutoSizeProperty); }
            set { SetValue(AutoSizeProperty, value); }
        }

        public string AdSize
        {
            get { return (string)GetValue(AdSizeProperty); }
            set { SetValue(AdSizeProperty, value);}
        }

        public bool ResetConfig
        {
            get { return (bool)GetValue(ResetConfigProperty); }
            set { SetValue(ResetConfigProperty, value);}
        }

        #region Ad Request Setup
        /// <summary>
        /// 32+ character alphanumeric string.
        /// </summary>
        public string AppKey
        {
            get { return (string)GetValue(AppKeyProperty); }
            set { SetValue(AppKeyProperty, value);}
        }

        /// <summary>
        /// Integer string of the format: ‘10xxxx’. The inventory list of supported sizes can be found in the TelvoVan Publishers portal
        /// </summary>
        public string AdUnitId
        {
            get { return (string)GetValue(AdUnitIdProperty); }
            set { SetValue(AdUnitIdProperty, value); }
        }
        #endregion

        #region Test Settings
        /// <summary>
        /// Is used when testing serving
        /// </summary>
        public bool IsTest
        {
            get { return (bool)GetValue(IsTestProperty); }
            set { SetValue(IsTestProperty, value); }
        }

        /// <summary>
        /// Is used to turn animated transitions for ads with dynamic content.
        /// This might help with battery life.
        /// </summary>
        public bool IsAnimationEnabled
        {
            get { return (bool)GetValue(IsAnimationEnabledProperty); }
            set { SetValue(IsAnimationEnabledProperty, value); }
        }
        #endregion

        #region Event handlers
        private void AdControl_LayoutUpdated(object sender, object e)
        {
            UpdateLayout();
        }

        /// <summary>
        /// Resizes page element to ActualSize on each layout change 
        /// </summary>
        private void UpdateAdLayout()
        {
            // With AutoSize on, a 300x50 ad in a 600x100 control is stretched uniformly to fill
            // it. In a 250x100 control the width test fails, so the ad keeps its natural size
            // (Stretch.None) and is clipped.
            if (_mainViewbox != null)
            {
                if (AutoSize)
                {
                    if (ActualHeight >= _mainBorder.Height && ActualWidth >= _mainBorder.Width)
                    {
                        _mainViewbox.Stretch = Stretch.Uniform;
                    }
                    else
                    {
                        _mainViewbox.Stretch = Stretch.None;
                    }
                }
                else
                {
                    _mainViewbox.Stretch = Stretch.None;
                }
            }

            // Layout is updated before SetClip so the clip rectangles use the new actual sizes.
            UpdateLayout();
            SetClip();
        }

        /// <summary>
        /// Scales the four text line fonts with the ad frame and pins the frame to the top-left
        /// when the control is smaller than it. ShowAd also calls this directly with null
        /// arguments, which the body never reads.
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Returns until the template has supplied all four lines and the frame has a
            // measurable, non-zero size.
            if (_line1 == null || _line2 == null || _line3 == null || _line4 == null)
            {
                return;
            }
            if (double.IsNaN(_mainBorder.ActualHeight) || double.IsNaN(_mainBorder.ActualWidth) ||
                _mainBorder.ActualWidth == 0 || _mainBorder.ActualHeight == 0)
            {
                return;
            }
            // Scale is (height + width) / 350. A 300x50 frame gives 1.0 and 12-point text; a
            // 728x90 frame gives about 2.34 and about 28-point text.
            var scale = (_mainBorder.ActualHeight + _mainBorder.ActualWidth) / 350.0;
            // A failure while setting a font size is swallowed, so the alignment step below still
            // runs.
            try
            {
                _line1.FontSize = 12 * scale;
                _line2.FontSize = 12 * scale;
                _line3.FontSize = 12 * scale;
                _line4.FontSize = 12 * scale;
            }
            catch 
            { }

            // A control smaller than the ad in either dimension gets top-left alignment, which
            // keeps the ad's origin visible; otherwise the frame is centered.
            if (ActualWidth < _mainBorder.Width || ActualHeight < _mainBorder.Height)
            {
                _mainBorder.VerticalAlignment = VerticalAlignment.Top;
                _mainBorder.HorizontalAlignment = HorizontalAlignment.Left;
            }
            else
            {
                _mainBorder.VerticalAlignment = VerticalAlignment.Center;
                _mainBorder.HorizontalAlignment = HorizontalAlignment.Center;
            }
        }

        private void Current_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            UpdateAdLayout();
        }

        /// <summary>
        /// Copies every configuration property into this dispatcher's control settings, awaiting
        /// each in turn, then loads installation info. GetNewAdAsync does nothing until
        /// InstallationInfo is set, so the first request must come after it.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            var setting = ControlSettingsProvider.GetControlSettings(Dispatcher);
            await setting.SetIsTest(IsTest);
            await setting.SetAdSize(AdSize);
            await setting.SetAppKey(AppKey);
            await setting.SetAdUnitId(AdUnitId);
            await setting.SetCollapseOnError(CollapseOnError);
            await setting.SetEnableAnimation(IsAnimationEnabled);
            await setting.SetRefreshInterval(RefreshInterval);
            // ResetConfig only ever sets these three flags to true; nothing here sets them to
            // false.
            if (ResetConfig)
            {
                await setting.SetOrientationLandscape(true);
                await setting.SetOrientationPortrait(true);
                await setting.SetRequestMobileAdCreative(true);
            }
            _networkManager.InstallationInfo = await setting.GetInstallationInfo();
            // The first ad now, the next ones on each tick.
            _loadingTimer.Start();
            await GetNewAdAsync();
        }

        #pragma warning disable 4014
        /// <summary>
        /// Removes the focus border drawn by AdControl_GotFocus.
        /// </summary>
        private void AdControl_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_mainBorder != null)
            {
                _mainBorder.BorderThickness = new Thickness(0);
            }
        }

        /// <summary>
        /// Space acts like a tap, so keyboard users can open the ad.
        /// </summary>
        private void AdControl_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Space)
            {
                HandleAdClick();
            }
        }

        /// <summary>
        /// Visible Frame for XBOX
        /// </summary>
        private void AdControl_GotFocus(object sender, RoutedEventArgs e)
        {
            // Draws a 2-pixel focus border only on the Windows.Xbox device family, and only when
            // the ApplicationRequiresPointerMode type exists and the app's mode is not Auto. Any
            // exception leaves the border unchanged.
            try
            {
                //Check if the Application.RequiresPointerMode property works
                if (!ApiInformation.IsTypePresent("Windows.UI.Xaml.ApplicationRequiresPointerMode")) return;
                if (Application.Current.RequiresPointerMode == ApplicationRequiresPointerMode.Auto) return;

                if (AnalyticsInfo.VersionInfo.DeviceFamily == "Windows.Xbox")
                {
                    _mainBorder.BorderThickness = new Thickness(2);
                }
            }
            catch 
            { }
        }

        /// <summary>
        /// Before OnLoaded has fetched installation info there is nothing to update, so the change
        /// is dropped.
        /// </summary>
        private void AdControl_OrientationChanged(DisplayInformation sender, object args)
        {
            if (_networkManager.InstallationInfo != null)
            {
                _networkManager.InstallationInfo.ViewMode = DisplayInformation.GetForCurrentView().CurrentOrientation.ToString();
            }
        }

        // ReSharper disable once InconsistentNaming
        private void Current_Activated(object sender, WindowActivatedEventArgs e)
        {
            // Any state other than Deactivated, including PointerActivated, counts as activated.
            IsWindowActivated = e.WindowActivationState != CoreWindowActivationState.Deactivated;
        }
        #endregion

        #region OnUnloaded
        /// <summary>
        /// Stop the timer if it's still running.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Only the timers stop here. When the control is loaded again, OnLoaded runs again and
            // restarts loading.
            if (_loadingTimer != null)
            {
                if (_loadingTimer.IsEnabled)
                {
                    _loadingTimer.Stop();
                }
            }
            if (_loggingTimer != null)
            {
                if (_loggingTimer.IsEnabled)
                {
                    _loggingTimer.Stop();
                }
            }
        }
        #endregion

        /// <summary>
        /// OnApplyTemplate with async ;)
        /// </summary>
        protected override async void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Parts are fetched first because every later step reads the fields that GetUIElements
            // fills.
            GetUIElements();

            //If ad... try to find UI controls we need in the template and resgister events
            BlackenAdBackground();
            HookUpToUIElements();
            ManageMarkerVisibility();

            // In design mode the control shows sample texts and stops here, so no logo, screen
            // information, layout or animation is set up.
            SetInDesignerTexts();
            if (DesignMode.DesignModeEnabled)
            {
                return;
            }
            // The logo is awaited before the brush, screen information and layout steps below.
            await SetLogoImage();
            // A fully transparent brush, unlike a null background, makes the border hit-testable.
            _transparentBorder.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
            if (_networkManager != null)
            {
                try 
                {
                    // A failure reading screen information is swallowed and leaves the manager's
                    // previous value.
                    _networkManager.ScreenInformation = DisplayManager.GetScreenInformation();
                }
                catch 
                {}
            }

            UpdateAdLayout();
            InitializeAnimationClickTimer();
            // Starts the template's TextAdAnimation storyboard if the template defines one.
            ShowTextAnimation();
        }

        /// <summary>
        /// Clips the ad frame and the viewbox each to a rectangle running from the origin to that
        /// element's current actual size, so content beyond those bounds is not drawn.
        /// </summary>
        private void SetClip()
        {
            if (_mainBorder != null)
            {
                var myRectangleGeometry = new RectangleGeometry
                {
                    Rect = new Windows.Foundation.Rect(0, 0, _mainBorder.ActualWidth, _mainBorder.ActualHeight)
                };

                // set as clip for the element
                _mainBorder.Clip = myRectangleGeometry;
            }

            if (_mainViewbox != null)
            {
                var myRectangleGeometry = new RectangleGeometry
                {
                    Rect = new Windows.Foundation.Rect(0, 0, _mainViewbox.ActualWidth, _mainViewbox.ActualHeight)
                };

                // set as clip for the element
                _mainViewbox.Clip = myRectangleGeometry;
            }
        }

        /// <summary>
        /// Creates the timer at most once and never starts it.
        /// </summary>
        private void InitializeAnimationClickTimer()
        {
            if (_animationClickTimer == null)
            {
                _animationClickTimer = new DispatcherTimer();
                _animationClickTimer.Interval = TimeSpan.FromSeconds(2);
            }
        }

        /// <summary>
        /// Obtain the TelvoVan logo. To be displayed on Text Ads
        /// </summary>
        private async Task SetLogoImage()
        {
            var logo = await LogoImageHelper.GetImage();
            if (logo != null)
            {
                _telvoVanLogo.Source = logo;
            }
        }

        private void ShowTextAnimation()
        {
            // When the template has no such storyboard, animation is null and Begin is skipped;
            // exceptions from Begin are swallowed.
            var animation = (Storyboard)GetTemplateChild("TextAdAnimation");
            try
            {
                animation?.Begin();
            }
            catch 
            {}
        }

        #region OAM-method overrides
        /// <summary>
        /// Template parts are used without null checks, so the template must contain MainAdPanel
        /// and TelvoVanLogo.
        /// </summary>
        private void HookUpToUIElements()
        {
            // Both targets share the pointer handlers, which switch the cursor to a hand over
            // clickable parts. The logo's tap opens a fixed page instead of the ad.
            _mainAdPanel.Tapped += OnClickTargetTapped;
            _mainAdPanel.PointerEntered += ClickTarget_PointerEntered;
            _mainAdPanel.PointerExited += ClickTarget_PointerExited;

            _telvoVanLogo.Tapped += OnTelvoVanLogoTapped;
            _telvoVanLogo.PointerEntered += ClickTarget_PointerEntered;
            _telvoVanLogo.PointerExited += ClickTarget_PointerExited;
        }

        /// <summary>
        /// Looks up each named template part. A part that is missing or of another type leaves its
        /// field null, and the part named "TextAd" fills _textAdFrame.
        /// </summary>
        private void GetUIElements()
        {
            _mainAdPanel = GetTemplateChild("MainAdPanel") as Panel;
            _line1 = GetTemplateChild("Line1") as TextBlock;
            _line2 = GetTemplateChild("Line2") as TextBlock;
            _line3 = GetTemplateChild("Line3") as TextBlock;
            _line4 = GetTemplateChild("Line4") as TextBlock;
            _transparentBorder = GetTemplateChild("TransparentBorder") as Border;
            _visibilityCheckMarker1 = GetTemplateChild("VisibilityCheckMarker1") as Border;
            _visibilityCheckMarker2 = GetTemplateChild("VisibilityCheckMarker2") as Border;
            _visibilityCheckWarningText = GetTemplateChild("VisibilityCheckWarningText") as TextBlock;
            _mirrorAd = GetTemplateChild("MirrorAd") as Rectangle;
            _dynamicGrid = GetTemplateChild("DynamicGrid") as Grid;
            _textAdFrame = GetTemplateChild("TextAd") as Border;
            _telvoVanLogo = GetTemplateChild("TelvoVanLogo") as Image;
            _imageAd = GetTemplateChild("ImageAd") as Image;
            _mainBorder = GetTemplateChild("MainBorder") as Border;
            _mainViewbox = GetTemplateChild("MainViewbox") as Viewbox;
        }

        /// <summary>
        /// Only in design mode, gives the text frame a black background for previews.
        /// </summary>
        private void BlackenAdBackground()
        {
            if (!(DesignMode.DesignModeEnabled)) return;
            if (_textAdFrame != null)
            {
                _textAdFrame.Background = new SolidColorBrush(Colors.Black);
            }
        }

        /// <summary>
        /// Slides _dynamicGrid, which holds the new ad, from one frame height above into place over
        /// 1.2 seconds with a BackEase that overshoots at both ends. For a 50-pixel frame,
        /// TranslateY runs from -50 to 0.
        /// </summary>
        private void RunShowAnimation()
        {
            try
            {
                var from = new EasingDoubleKeyFrame
                {
                    KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0)),
                    Value = -_mainBorder.ActualHeight
                };
                var to = new EasingDoubleKeyFrame
                {
                    KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.2)),
                    Value = 0,
                    EasingFunction = new BackEase {EasingMode = EasingMode.EaseInOut}
                };

                var doubleAnimation = new DoubleAnimationUsingKeyFrames();
                doubleAnimation.KeyFrames.Add(from);
                doubleAnimation.KeyFrames.Add(to);

                var storyboard = new Storyboard();
                Storyboard.SetTarget(storyboard, _dynamicGrid);
                // The path expects a CompositeTransform as the grid's RenderTransform; any
                // exception while building or starting the storyboard is swallowed.
                Storyboard.SetTargetProperty(storyboard, "(UIElement.RenderTransform).(CompositeTransform.TranslateY)");
                storyboard.Children.Add(doubleAnimation);
                // The completion handler resets the storyboard and draws the border only once the
                // new ad has slid into place.
                storyboard.Completed += ShowStoryboardCompleted;
                storyboard.Begin();
            }
            catch 
            {}
        }

        /// <summary>
        /// After the show slide ends, gives the grid a black background and stops the storyboard,
        /// so TranslateY returns to its base value. It then draws the 1-pixel text frame border.
        /// </summary>
        private void ShowStoryboardCompleted(object sender, object e)
        {
            if (_dynamicGrid != null)
            {
                _dynamicGrid.Background = new SolidColorBrush(Colors.Black);
            }
            (sender as Storyboard)?.Stop();
            if (_textAdFrame != null)
            {
                _textAdFrame.BorderThickness = new Thickness(1);
            }
        }

        /// <summary>
        /// Moves the mirror snapshot of the old ad from 0 down by one frame height over the same
        /// 1.2 seconds, so it leaves as the new ad enters from above. This storyboard has no
        /// completion handler, so by default it holds its end value.
        /// </summary>
        private void RunHideAnimation()
        {
            try
            {
                var from = new EasingDoubleKeyFrame
                {
                    KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(0)),
                    Value = 0
                };

                var to = new EasingDoubleKeyFrame
                {
                    KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.2)),
                    Value = _mainBorder.ActualHeight,
                    EasingFunction = new BackEase {EasingMode = EasingMode.EaseInOut}
                };

                var doubleAnimation = new DoubleAnimationUsingKeyFrames();
                doubleAnimation.KeyFrames.Add(from);
                doubleAnimation.KeyFrames.Add(to);

                var storyboard = new Storyboard();
                Storyboard.SetTarget(storyboard, _mirrorAd);
                Storyboard.SetTargetProperty(storyboard, "(UIElement.RenderTransform).(CompositeTransform.TranslateY)");
                storyboard.Children.Add(doubleAnimation);
                storyboard.Begin();
            }
            catch 
            {}
        }

        /// <summary>
        /// Prepare Image brush with old ad copy
        /// </summary>
        private async Task<RenderTargetBitmap> GetMirrorImage()
        {
            // Renders the grid while it still shows the previous ad. A zero-sized grid, as before
            // the first layout, or any rendering failure yields null, and with it no transition.
            try
            {
                if (_dynamicGrid.ActualHeight > 0 && _dynamicGrid.ActualWidth > 0)
                {
                    var renderTargetBitmap = new RenderTargetBitmap();
                    await renderTargetBitmap.RenderAsync(_dynamicGrid);
                    return renderTargetBitmap;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the snapshot brush for RunTransitionAnimation. Every path that cannot make a
        /// snapshot sets the brush to null, so an older image is not reused.
        /// </summary>
        private async Task CreateMirror()
        {
            if (_dynamicGrid != null)
            {
                try
                {
                    var img = await GetMirrorImage();
                    _mirrorImageBrush = img == null ? null : new ImageBrush { ImageSource = img };
                }
                catch 
                {
                    _mirrorImageBrush = null;
                }
            }
            else
            {
                _mirrorImageBrush = null;
            }
        }

        /// <summary>
        /// Both slides start together only when a mirror brush and the mirror rectangle exist;
        /// otherwise the new ad simply appears.
        /// </summary>
        private void RunTransitionAnimation()
        {
            if (_animationClickTimer == null)
            {
                InitializeAnimationClickTimer();
                _animationClickTimer.Start();
            }
            if (_mirrorImageBrush == null || _mirrorAd == null) return;
            try
            {
                if (_mirrorImageBrush == null) return;
                _mirrorAd.Fill = _mirrorImageBrush;
                RunShowAnimation();
                RunHideAnimation();
            }
            catch
            { }
        }

        /// <summary>
        /// Static because it only changes the current window's cursor: back to an arrow when the
        /// pointer leaves a clickable part.
        /// </summary>
        private static void ClickTarget_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            Window.Current.CoreWindow.PointerCursor = new CoreCursor(CoreCursorType.Arrow, 1);
        }

        private static void ClickTarget_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            Window.Current.CoreWindow.PointerCursor = new CoreCursor(CoreCursorType.Hand, 1);
        }

        /// <summary>
        /// Finds the control's top-left corner in window coordinates by transforming an empty
        /// rectangle at the origin. It then tests the control's rectangle, and the same rectangle
        /// with width and height swapped, against the window bounds with
        /// TelvoVanRectHelper.IsRectInsideRectApprox; either one passing counts as on screen.
        /// </summary>
        private bool IsAdOnScreen()
        {
            var transform = TransformToVisual(Window.Current.Content);
            var position = transform.TransformBounds(new Windows.Foundation.Rect());
            var rect = new Windows.Foundation.Rect(position.X, position.Y, ActualWidth, ActualHeight);
            var rectRot = new Windows.Foundation.Rect(position.X, position.Y, ActualHeight, ActualWidth);
            var windowRect = new Windows.Foundation.Rect(
                0,
                0,
                Window.Current.Bounds.Width,
                Window.Current.Bounds.Height);
            return TelvoVanRectHelper.IsRectInsideRectApprox(windowRect, rect) ||
                TelvoVanRectHelper.IsRectInsideRectApprox(windowRect, rectRot);
        }

        /// <summary>
        /// Check the usability the ad control
        /// </summary>
        private AdCoveredState GetUsability()
        {
            // Each failing check overwrites the state, so the last one wins. Size beats opacity,
            // opacity beats off-screen, off-screen beats covered, and covered beats closed window;
            // a hidden control in an inactive window therefore reports Covered.
            var state = AdCoveredState.FullyVisible;
            //Lets dig to get information about visibility
            if (!Window.Current.Visible || IsWindowActivated == false)
            {
                state = AdCoveredState.ClosedWindow;
            }
            if (Visibility != Visibility.Visible || !IsHitTestVisible)
            {
                state = AdCoveredState.Covered;
            }
            if (!IsAdOnScreen())
            {
                state = AdCoveredState.OffScreen;
            }
            // ActualOpacity multiplies opacities up the tree, so a parent at 0.9 over a fully
            // opaque control already fails this check.
            if (ActualOpacity <= 0.9)
            {
                state = AdCoveredState.Transparent;
            }
            // Fails when the control is smaller than the ad frame in either dimension, for example
            // a 320x40 control showing a 300x50 ad.
            if (!IsProperSize(ActualWidth, ActualHeight, _mainBorder.ActualWidth, _mainBorder.ActualHeight))
            {
                state = AdCoveredState.InvalidSize;
            }
            // Regardless of the ad's own size, any control smaller than 300x50 is rejected.
            if (ActualWidth < 300 || ActualHeight < 50)
            {
                state = AdCoveredState.InvalidSize;
            }
            if (state != AdCoveredState.FullyVisible)
            {
                return state;
            }

            // The obstruction test runs only when every other check has passed; it reports the
            // covering element through AdCovered.
            if (ObstructionDetector.IsElementObstructed(
                this, _visibilityCheckMarker1, _visibilityCheckMarker2, out var element, IsTest))
            {
                state = AdCoveredState.Covered;
                OnAdCovered(element);
            }
            return state;
        }

        private static bool IsProperSize(double width, double height, double innerWidth, double innerHeight)
        {
            return width >= innerWidth
                && height >= innerHeight;
        }

        /// <summary>
        /// The markers are tinted and the warning text shown only in the designer with IsTest on;
        /// otherwise all three become transparent and the text is collapsed. The warning text part
        /// must exist whenever both markers do.
        /// </summary>
        private void ManageMarkerVisibility()
        {
            if (_visibilityCheckMarker1 == null || _visibilityCheckMarker2 == null)
            {
                return;
            }
            if (DesignMode.DesignModeEnabled && IsTest)
            {
                _visibilityCheckMarker1.Background = new SolidColorBrush(Color.FromArgb(255, 54, 106, 54));
                _visibilityCheckMarker2.Background = new SolidColorBrush(Color.FromArgb(255, 54, 106, 54));
                _visibilityCheckWarningText.Visibility = Visibility.Visible;
                _visibilityCheckWarningText.Foreground = new SolidColorBrush(Colors.White);
            }
            else
            {
                _visibilityCheckMarker1.Background = new SolidColorBrush(Colors.Transparent);
                _visibilityCheckMarker2.Background = new SolidColorBrush(Colors.Transparent);
                _visibilityCheckWarningText.Foreground = new SolidColorBrush(Colors.Transparent);
                _visibilityCheckWarningText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Product of this control's Opacity and the Opacity of every FrameworkElement ancestor,
        /// for example 1.0 × 0.8 × 0.5 = 0.4. Ancestors' Visibility does not enter into it.
        /// </summary>
        private double ActualOpacity
        {
            get
            {
                var adSum = Opacity;
                var parent = VisualTreeHelper.GetParent(this);
                while (parent != null)
                {
                    if (parent is FrameworkElement)
                    {
                        adSum *= (parent as FrameworkElement).Opacity;
                    }
                    parent = VisualTreeHelper.GetParent(parent);
                }
                return adSum;
            }
        }

        /// <summary>
        /// Reads the current values from the control rather than e.NewValue, so all four settings
        /// stay in step whichever one changed.
        /// </summary>
        private static void OnNetworkPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as AdControl;
            if (control?._networkManager == null) return;
            control._networkManager.IsTest = control.IsTest;
            control._networkManager.AppKey = control.AppKey;
            control._networkManager.AdUnitId = control.AdUnitId;
            control._networkManager.AdSize = control.AdSize;
        }

        private static void OnAutoSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as AdControl;
            control?.UpdateAdLayout();
        }

        /// <summary>
        /// Setting 5 stores 20 through the property setter, which re-enters this callback with 20
        /// and updates the timer there; the first call returns without touching the timer.
        /// </summary>
        private static void OnRefreshIntervalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as AdControl;
            if (control == null) return;

            var refreshInterval = (int)e.NewValue;
            if (refreshInterval < MinimalRefreshInterval)
            {
                refreshInterval = MinimalRefreshInterval;
                control.RefreshInterval = refreshInterval;
                return;
            }

            if (control._loadingTimer != null)
            {
                control._loadingTimer.Interval = TimeSpan.FromSeconds(refreshInterval);
            }
        }
        #endregion

        #region Implementation methods

        /// <summary>
        /// This is triggered every n seconds where n is the refresh interval (at least 20 seconds). 
        /// We also use cachedInfo if it's available to speed the whole thing up.
        /// </summary>
        private async void OnLoadingTimerTick(object sender, object e)
        {
            await GetNewAdAsync();
        }

        /// <summary>
        /// Skips the request while the control is not visible, including after a CollapseOnError
        /// collapse, and before OnLoaded has fetched installation info.
        /// </summary>
        private async Task GetNewAdAsync()
        {
            if (Visibility != Visibility.Visible)
            {
                return;
            }
            if (_networkManager.InstallationInfo == null)
            {
                return;
            }
            // AdCacher decides whether a cached ad is available for the current refresh interval.
            // If the cached ad equals the one already shown, nothing is redrawn.
            if (AdCacher.IsAdAvailable(RefreshInterval))
            {
                // Marks the ad as cached, so ShowAd neither re-caches it nor starts another
                // impression check.
                _cachedAdUsed = true;
                var cachedAdInfo = AdCacher.GetAd();
                if(_currentAdInfo == cachedAdInfo) return;
                ShowAd(cachedAdInfo);
            }
            else
            {
                _cachedAdUsed = false;
                await LoadNewAdAsync();
            }
        }

        /// <summary>
        /// This gets a new ad and then shows the result.
        /// A NoAd state is returned if the ad control was unable to load a new ad.
        /// </summary>
        private async Task LoadNewAdAsync()
        {
            // Null means the request failed, and the manager's stored error is raised, or a
            // generic one. A response with status "noAd" raises NoAd instead, and only other
            // responses are shown.
            var newAd = await _networkManager.LoadNewAdAsync(
                OrientationHelper.GetOrientation(), ContextResolver.ResolveContext(this));
            if (newAd == null)
            {
                OnAdLoadingError(_networkManager.AdLoadingError ?? new Exception("Ad loading error"));
                return;
            }
            if (newAd.Status == "noAd")
            {
                OnNoAd(TelvoVanClientImpl.NoAdMessage);
                return;
            }
            UseNewAd(newAd);
        }

        /// <summary>
        /// If the new ad wasn't taken from the cache, it's being put into the cache
        /// </summary>
        /// <param name="newAd">The new ad to use</param>
        private void UseNewAd(BannerAdInfo newAd)
        {
            // Only freshly fetched ads enter the cache; the flag reset keeps the later impression
            // check enabled for this ad.
            if (!_cachedAdUsed)
            {
                AdCacher.Cache(newAd);
            }
            _cachedAdUsed = false;
            ShowAd(newAd);
        }

        /// <summary>
        /// Show new ad
        /// </summary>
        /// <param name="newAd">New ad information</param>
        private async void ShowAd(BannerAdInfo newAd)
        {
            // Nothing is shown until the template has supplied the text frame. ShowAd is async
            // void, so its callers continue before the image load and the animations finish.
            if (_textAdFrame == null) return;
            // A negative SizedAdId raises the configuration error, but the ad is still displayed.
            if (newAd.SizedAdId < 0)
            {
                OnAdLoadingError(new Exception("Ad unit configuration error. "
                    + "Please check the configuration or contact TelvoVan support for assistance"));
            }

            // The server's size is used only when both values are non-zero; otherwise the frame
            // falls back to 300x50, the same minimum GetUsability requires.
            if (newAd.H != 0 && newAd.W != 0)
            {
                _mainBorder.Width = newAd.W;
                _mainBorder.Height = newAd.H;
            }
            else
            {
                _mainBorder.Width = 300;
                _mainBorder.Height = 50;
            }
            // Sizing comes first. The mirror snapshot taken next still shows the previous ad's
            // content because no new text or image has been set yet.
            UpdateAdLayout();
            OnSizeChanged(this, null);

            //create mirror image for old ad
            if (IsAnimationEnabled)
            {
                await CreateMirror();
            }
            else if (_textAdFrame != null)
            {
                _textAdFrame.BorderThickness = new Thickness(1);
            }

            var currentUrl = _currentAdInfo?.Url;
            var currentMarketplaceAppId = _currentAdInfo?.MarketplaceAppId;

            // When the previous ad had a link or app id, the new ad object is changed to keep
            // those previous values, and its own values go into _nextAdInfo. An ad shown when no
            // earlier one had either value keeps its own.
            if (currentUrl != null || currentMarketplaceAppId != null)
            {
                _nextAdInfo = new BannerAdInfo
                {
                    Url = newAd.Url,
                    MarketplaceAppId = newAd.MarketplaceAppId
                };
                _currentAdInfo = newAd;
                _currentAdInfo.Url = currentUrl;
                _currentAdInfo.MarketplaceAppId = currentMarketplaceAppId;
            }
            else
            {
                _currentAdInfo = newAd;
            }

            // Only "Text" and "Image" ads are drawn. Any other type leaves the previous content in
            // place and raises no event, though _currentAdInfo has already been replaced.
            switch (_currentAdInfo.AdType)
            {
                case "Text":
                    DisplayTextAd();
                    SwitchLogo();
                    OnAdLoaded(_currentAdInfo);
                    LogAdImpression();
                    if (IsAnimationEnabled)
                    {
                        RunTransitionAnimation();
                    }
                    else if (_textAdFrame != null)
                    {
                        _textAdFrame.BorderThickness = new Thickness(1);
                    }
                    break;
                case "Image":
                    // Image bytes are fetched separately after the ad info, so the old content
                    // stays on screen until they arrive.
                    var data = await _networkManager.LoadAdImageAsync(_currentAdInfo);
                    // A null or empty result leads to the error branch.
                    if (data != null && data.Length > 0)
                    {
                        await UseNewAdImage(data);
                    }
                    else
                    {
                        OnAdLoadingError(_networkManager.AdLoadingError ?? new Exception("Ad image loading error"));
                    }
                    break;
            }
            UpdateLayout();
        }

        /// <summary>
        /// Update the image source with the new ad
        /// </summary>
        /// <param name="imageData">Contains the new image data</param>
        private async Task UseNewAdImage(byte[] imageData)
        {
            // Any failure while decoding or displaying the image raises AdLoadingError and skips
            // the loaded event, the impression check and the transition.
            try
            {
                var bmi = await BitmapImageHelper.CreateBitmapImage(imageData);

                DisplayImageAd(bmi);

                SwitchLogo();
                OnAdLoaded(_currentAdInfo);
                LogAdImpression();
                if (IsAnimationEnabled)
                {
                    RunTransitionAnimation();
                }
                else if (_textAdFrame != null)
                {
                    _textAdFrame.BorderThickness = new Thickness(1);
                }
            }
            catch (Exception exception)
            {
                OnAdLoadingError(exception);
            }
        }

        /// <summary>
        /// Update TextAd display with new Ad information
        /// </summary>
        private void DisplayTextAd()
        {
            // The _line2 to _line4, image and frame parts are assumed present whenever _line1 is.
            // Showing the text frame also hides any previous image ad.
            if (_line1 == null || _currentAdInfo == null) return;

            _line1.Text = _currentAdInfo.Line1;
            _line2.Text = _currentAdInfo.Line2;
            _line3.Text = _currentAdInfo.Line3;
            _line4.Text = _currentAdInfo.Line4;

            _imageAd.Visibility = Visibility.Collapsed;
            _textAdFrame.Visibility = Visibility.Visible;

            _textAdFrame.Background = new SolidColorBrush(Colors.Black);
        }

        /// <summary>
        /// Shows the image part and hides the text frame, the reverse of DisplayTextAd.
        /// </summary>
        private void DisplayImageAd(ImageSource img)
        {
            _imageAd.Source = img;
            _imageAd.Visibility = Visibility.Visible;
            _textAdFrame.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Show or hide logo
        /// </summary>
        private void SwitchLogo()
        {
            // The logo follows the ShowLogo flag of each newly shown ad.
            if (_telvoVanLogo == null || _currentAdInfo == null) return;
            _telvoVanLogo.Visibility =
                _currentAdInfo.ShowLogo
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// When in Expression Blend, set some sample values to the UI elements for preview purposes
        /// </summary>
        private void SetInDesignerTexts()
        {
            if (!(DesignMode.DesignModeEnabled)) return;

            _line1.Text = "TelvoVan for Windows Phone";
            _line2.Text = "TelvoVan.com";
            _line3.Text = "Promote your apps";
            _line4.Text = "FREE";
            _textAdFrame.BorderThickness = new Thickness(1);
        }
        #endregion

        #region Event triggering
        private void OnAdCovered(FrameworkElement culpritElement)
        {
            AdCovered?.Invoke(this, new AdCoveredEventArgs(culpritElement));
        }

        private void OnAdLoaded(BannerAdInfo newAd)
        {
            AdLoaded?.Invoke(this, new BannerAdLoadedEventArgs(newAd));
        }

        private void OnAdClick(BannerAdInfo ad)
        {
            AdClick?.Invoke(this, new AdClickEventArgs(ad));
        }

        /// <summary>
        /// Collapses the control first when CollapseOnError is set, then raises AdLoadingError. The
        /// collapse also makes the next logging tick stop its timer and blocks further
        /// GetNewAdAsync requests.
        /// </summary>
        private void OnAdLoadingError(Exception error)
        {
            if (CollapseOnError)
            {
                Visibility = Visibility.Collapsed;
            }
            var handler = AdLoadingError;
            handler?.Invoke(this, new AdLoadingErrorEventArgs(error));
        }

        private void OnNoAd(string message)
        {
            NoAd?.Invoke(this, new NoAdEventArgs(message));
        }
        #endregion

        /// <summary>
        /// Starts the once-per-second visibility check only for freshly fetched ads; for a cached
        /// ad it just clears the flag.
        /// </summary>
        private void LogAdImpression()
        {
            if (!_cachedAdUsed)
            {
                _loggingTimer.Start();
            }
            _cachedAdUsed = false;
        }

        /// <summary>
        /// This gets triggered sometimes after the ad is shown on the screen.
        /// Now we can if the ad is visible on the screen and if the app is in use
        /// </summary>
        private async void OnLoggingTimerTick(object sender, object e)
        {
            // A collapsed control ends the check without logging an impression.
            if (Visibility == Visibility.Collapsed)
            {
                _loggingTimer.Stop();
                return;
            }
            // The impression is logged once, on the first tick that finds the ad fully visible.
            // Until then each failing tick raises AdLoadingError and, in test mode, awaits a
            // dialog for the failing state.
            var result = GetUsability();
            if (result == AdCoveredState.FullyVisible)
            {
                _loggingTimer.Stop();
                await _networkManager.LogAdImpressionAsync(_currentAdInfo,
                    OrientationHelper.GetOrientation(), ContextResolver.ResolveContext(this));
            }
            else
            {
                OnAdLoadingError(new Exception("Ad control is hidden by other control or invisible"));
                if (IsTest)
                {
                    await DialogHelper.DisplayDialog(result);
                }
            }
        }

        /// <summary>
        /// An event was triggered by clicking on the ad.
        /// Show the ad information and little targeting/success/error information.
        /// </summary>
        private void OnClickTargetTapped(object sender, TappedRoutedEventArgs e)
        {
            HandleAdClick();
        }

        private void HandleAdClick()
        {
            // Before the first ad there is nothing to open. Otherwise the click is logged through
            // a URI built from the ad's SizedAdId, the view's current orientation, the ad type and
            // the resolved context, and the action manager opens that URI as a web page.
            if (_currentAdInfo == null)
            {
                return;
            }
            OnAdClick(_currentAdInfo);
            var context = ContextResolver.ResolveContext(this);
            var uri = _networkManager.GetClickLogRequestUri(
                _currentAdInfo.SizedAdId, ApplicationView.GetForCurrentView().Orientation,
                _currentAdInfo.AdType, context);
            _actionManager.DisplayWebPage(uri);
        }

        /// <summary>
        /// Navigate to the company website
        /// </summary>
        private void OnTelvoVanLogoTapped(object sender, TappedRoutedEventArgs e)
        {
            // Opens a fixed page with tracking query parameters, whatever ad is currently shown.
            const string telvoVanLogoNavigationUrl = "http://www.telvovan.com/?utm_source=win10sdk&utm_medium=logo&utm_campaign=win10sdk";
            var uri = new Uri(telvoVanLogoNavigationUrl);
            _actionManager.DisplayWebPage(uri);
        }
    }
}
