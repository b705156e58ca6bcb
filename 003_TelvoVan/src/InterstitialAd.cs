/*
 * Shows a full-screen interstitial ad in a Popup and reports its life cycle through events.
 * LoadAdAsync fetches ad info through an InterstitialNetworkManager, downloads the image, builds a
 * BitmapImage on the UI thread and stores the ad in InterstitialAdCacher. ShowAdAsync takes a
 * cached ad if one is there and otherwise fetches ad info, then opens the popup. Opening starts
 * two one-second timers: one keeps taps from counting as clicks, and one logs the impression. The
 * static TelvoVanClientImpl.IsInterstitialShowing flag lets only one interstitial show at a time
 * and is cleared on close or on a loading error. Calls made before the client finishes
 * initializing are stored and run again when TelvoVanClientImpl.OnInitialized fires.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Graphics.Display;
using Windows.Phone.UI.Input;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media.Imaging;
using TelvoVan.Common.Core;
using TelvoVan.Common.Models;
using TelvoVan.Helpers;
using TelvoVan.Interstitials.Core;
using TelvoVan.Interstitials.Models;

namespace TelvoVan
{
    public sealed partial class InterstitialAd
    {
        /// <summary>
        /// The ad that is shown or about to be shown; impression logging, click handling and
        /// AdClosed all read it.
        /// </summary>
        private InterstitialAdInfo _currentAd = null;
        private BitmapImage _cachedBitmapImage = null;

        private InterstitialNetworkManager _networkManager = null;
        /// <summary>
        /// When set, OnNetworkManagerAdLoaded opens the popup for the incoming ad and skips caching
        /// it.
        /// </summary>
        private bool _needToShow = false;

        private Popup _popup;
        private DispatcherTimer _loggingTimer;
        /// <summary>
        /// Runs from the moment the popup opens until its first tick one second later; AdTapped
        /// ignores taps while it is enabled.
        /// </summary>
        private DispatcherTimer _delayTimer;
        /// <summary>
        /// Captured in Initialize from the creating thread's CoreWindow and used by ClosePopup; it
        /// stays null if that thread has no window.
        /// </summary>
        private CoreDispatcher _dispatcher;

        private const string NotInitializedString = "Not initialized. You need to call TelvoVanClient.Initialize method in the App.xaml.cs OnLaunched method";

        /// <summary>
        /// Set when a show or load arrives before initialization has finished;
        /// TelvoVanClient_OnInitialized reads them to run the request again with
        /// DelayedAdOrientation.
        /// </summary>
        private bool IsShowAdRequested;
        private bool IsLoadAdRequested;
        private ApplicationViewOrientation DelayedAdOrientation;

        private Popup InterstitialPopup
        {
            get
            {
                // Created lazily on first access, so IsOpen, Close and the back-button handler all
                // work on the same popup instance.
                return _popup ?? (_popup = new Popup());
            }
        }

        /// <summary>
        /// IsFreshInterstitialAvailable
        /// </summary>
        public bool IsFreshInterstitialAvailable
        {
            // Reads the static InterstitialAdCacher, so the result does not depend on this
            // instance's own loads.
            get { return InterstitialAdCacher.IsAdAvailable(); }
        }

        private bool _isTest = false;

        public bool IsTest
        {
            get
            {
                return _isTest;
            }
            // Passes the new value on to a network manager that already exists; a manager created
            // later copies IsTest when it is built.
            set
            {
                _isTest = value;
                if (_networkManager != null)
                {
                    _networkManager.IsTest = value;
                }
            }
        }

        public bool IsOpen
        {
            get
            {
                return InterstitialPopup.IsOpen;
            }
        }

        private string AdUnitId { get; set; }

        public event EventHandler<NoAdEventArgs> NoAd;

        public event EventHandler<InterstitialAdLoadedEventArgs> AdLoaded;

        public event EventHandler<AdLoadingErrorEventArgs> AdLoadingError;

        public event EventHandler<InterstitialAdClickEventArgs> AdClicked;

        public event EventHandler<InterstitialAdLoadedEventArgs> AdClosed;

        public void Close()
        {
            if (InterstitialPopup.IsOpen)
            {
                ClosePopup();
            }
        }

        private void OnClosed(InterstitialAdInfo ad)
        {
            AdClosed?.Invoke(this, new InterstitialAdLoadedEventArgs(ad));
        }

        private void OnAdClick(InterstitialAdInfo ad)
        {
            AdClicked?.Invoke(this, new InterstitialAdClickEventArgs(ad));
        }

        private void OnAdLoadingError(Exception exception)
        {
            TelvoVanClientImpl.IsInterstitialShowing = false;
            AdLoadingError?.Invoke(this, new AdLoadingErrorEventArgs(exception));
        }

        private void OnAdLoaded(InterstitialAdInfo newAd)
        {
            AdLoaded?.Invoke(this, new InterstitialAdLoadedEventArgs(newAd));
        }

        private void OnNoAd(NoAdEventArgs message)
        {
            NoAd?.Invoke(this, message);
        }

        public InterstitialAd(string adUnitId)
        {
            Initialize(adUnitId, false);
            TelvoVanClientImpl.OnInitialized += TelvoVanClient_OnInitialized;
        }

        /// <summary>
        /// A stored show request takes priority over a stored load, so only one of them runs when
        /// initialization finishes.
        /// </summary>
        private async void TelvoVanClient_OnInitialized(object sender, EventArgs e)
        {
            if (IsShowAdRequested)
            {
                await ShowAdAsync(DelayedAdOrientation);
            }
            else if (IsLoadAdRequested)
            {
                await LoadAdAsync(DelayedAdOrientation);
            }
        }

        public InterstitialAd(string adUnitId, bool isTest)
        {
            Initialize(adUnitId, isTest);
            TelvoVanClientImpl.OnInitialized += TelvoVanClient_OnInitialized;
        }

        private void Initialize(string adUnitId, bool isTest)
        {
            // Hardware back buttons exist only where the phone contract is present, so the handler
            // is attached only there.
            if (ApiInformation.IsApiContractPresent("Windows.Phone.PhoneContract", 1, 0))
            {
                HardwareButtons.BackPressed += HardwareButtons_BackPressed;
            }

            // CoreWindow.GetForCurrentThread returns null on a thread without a window, and the
            // resulting exception is swallowed, leaving _dispatcher null and orientation changes
            // untracked.
            try
            {
                _dispatcher = CoreWindow.GetForCurrentThread().Dispatcher;
                DisplayInformation.GetForCurrentView().OrientationChanged += InterstitialAd_OrientationChanged;
            }
            catch
            {
            }

            IsTest = isTest;
            AdUnitId = adUnitId;

            // DispatcherTimer needs a UI thread, so the timers are created only when the
            // constructor runs on the main view's UI thread.
            if (CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess)
            {
                _loggingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _loggingTimer.Tick += OnLoggingTimerTick;
                _delayTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _delayTimer.Tick += DelayTimer_Tick;
            }
        }

        /// <summary>
        /// Creates the manager once, on the first load or show, copying the test flag, ad unit id
        /// and the client's AppKey, then awaits the client's lazily built installation info before
        /// using it.
        /// </summary>
        private async Task TryInitializingNetworkManager()
        {
            if (_networkManager == null)
            {
                _networkManager = new InterstitialNetworkManager(new HttpClient())
                {
                    IsTest = IsTest,
                    AdUnitId = AdUnitId,
                    AppKey = TelvoVanClientImpl.AppKey
                };
                _networkManager.InstallationInfo = await TelvoVanClientImpl.LazyInstallationInfo;
            }
        }

        private void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            // The event is marked handled only when the popup was open, so the app's own back
            // navigation still runs otherwise.
            if (InterstitialPopup.IsOpen)
            {
                Close();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Stops after its first tick, so ad taps are accepted from one second after the popup
        /// opens.
        /// </summary>
        private void DelayTimer_Tick(object sender, object e)
        {
            _delayTimer.Stop();
        }

        private void OnLoggingTimerTick(object sender, object e)
        {
            // The impression counts only if the popup is still open when the one-second timer
            // fires; stopping the timer keeps it to one log for each show.
            if (!InterstitialPopup.IsOpen)
            {
                return;
            }

            if (_loggingTimer == null || !_loggingTimer.IsEnabled)
            {
                return;
            }

            _loggingTimer.Stop();
            LogImpression(TelvoVanClientImpl.AppKey);
        }

        /// <summary>
        /// A null ad ends with an error. A negative SizedAdId is reported as a configuration error.
        /// With _needToShow set, the ad is shown at once; otherwise its image is downloaded,
        /// decoded and cached, and a failure at any step raises AdLoadingError and clears the
        /// showing flag.
        /// </summary>
        private async void OnNetworkManagerAdLoaded(object sender, InterstitialAdLoadedEventArgs e)
        {
            if (e.NewAd == null)
            {
                OnAdLoadingError(new Exception("Failed to load an ad"));
                TelvoVanClientImpl.IsInterstitialShowing = false;
                return;
            }
            else if (e.NewAd.SizedAdId < 0)
            {
                OnAdLoadingError(new Exception("Ad unit configuration error. Please check the configuration or contact TelvoVan support for assistance"));
            }

            if (_needToShow)
            {
                _currentAd = e.NewAd;
                _needToShow = false;
                ShowPopup(false);
                return;
            }

            try
            {
                var array = await ImageLoader.LoadAdImageAsync(e.NewAd.ImageURL);
                if (array == null)
                {
                    OnAdLoadingError(new Exception("Failed to load an ad"));
                    TelvoVanClientImpl.IsInterstitialShowing = false;
                    return;
                }

                var cachedImage = await BitmapImageHelper.CreateBitmapImage(array);
                if (cachedImage == null)
                {
                    OnAdLoadingError(new Exception("Failed to load an ad"));
                    TelvoVanClientImpl.IsInterstitialShowing = false;
                    return;
                }
                InterstitialAdCacher.Cache(e.NewAd, cachedImage);
            }
            catch
            {
                OnAdLoadingError(new Exception("Failed to load an ad"));
                TelvoVanClientImpl.IsInterstitialShowing = false;
            }
        }

        private void OnAdLoadingError(object sender, AdLoadingErrorEventArgs e)
        {
            OnAdLoadingError(e.Error);
        }

        private void OnClickLogCompleted(object sender, object e)
        {
            OnAdClick(_currentAd);
        }

        /// <summary>
        /// Wraps the Task-based version as a WinRT IAsyncOperation, so it can be awaited from any
        /// WinRT language.
        /// </summary>
        public IAsyncOperation<InterstitialAdInfo> LoadAdAsync(ApplicationViewOrientation orientation)
        {
            return LoadAdTaskAsync(orientation).AsAsyncOperation();
        }

        private async Task<InterstitialAdInfo> LoadAdTaskAsync(ApplicationViewOrientation orientation)
        {
            // Before initialization, the request is stored for a later replay and the caller gets
            // an exception; while initialization is in progress, the request is stored and the
            // load also goes on now.
            if (TelvoVanClientImpl.Status == InitializationState.NOT_INITIALIZED)
            {
                IsLoadAdRequested = true;
                DelayedAdOrientation = orientation;
                throw new Exception(NotInitializedString);
            }

            if (TelvoVanClientImpl.Status == InitializationState.IN_PROGRESS)
            {
                IsLoadAdRequested = true;
                DelayedAdOrientation = orientation;
            }

            await TryInitializingNetworkManager();
            if (_networkManager != null)
            {
                try
                {
                    // Screen information is best effort; if reading it throws, the request goes
                    // out without fresh screen data.
                    _networkManager.ScreenInformation = DisplayManager.GetScreenInformation();
                }
                catch { }

                InterstitialAdInfo ad = await _networkManager.LoadNewAdAsync(orientation);

                // A "noAd" status is checked before the image check, so an empty response
                // raises NoAd rather than AdLoadingError.
                if (ad != null && ad.Status == "noAd")
                {
                    OnNoAd(new NoAdEventArgs(TelvoVanClientImpl.NoAdMessage));
                    return null;
                }

                if (ad == null || string.IsNullOrEmpty(ad.ImageURL))
                {
                    OnAdLoadingError(new Exception("Network error probably occured"));
                    return null;
                }

                var array = await ImageLoader.LoadAdImageAsync(ad.ImageURL);
                BitmapImage cachedImage = null;
                // A BitmapImage must be created on the UI thread. Off that thread the method
                // returns null, raises no event and caches nothing. A failed decode leaves
                // cachedImage null, and the ad is still reported and cached.
                if (CoreApplication.MainView.CoreWindow.Dispatcher.HasThreadAccess)
                {
                    try
                    {
                        cachedImage = await BitmapImageHelper.CreateBitmapImage(array);
                    }
                    catch { }
                }
                else
                {
                    return null;
                }

                // AdLoaded is raised before the ad is cached, so a handler that checks
                // IsFreshInterstitialAvailable at once may not see it yet.
                OnAdLoaded(ad);
                InterstitialAdCacher.Cache(ad, cachedImage);
                return ad;
            }

            return null;
        }

        public IAsyncOperation<InterstitialAdInfo> LoadAdAsync()
        {
            return LoadAdTaskAsync().AsAsyncOperation();
        }

        /// <summary>
        /// Uses the orientation reported by OrientationHelper at call time.
        /// </summary>
        private async Task<InterstitialAdInfo> LoadAdTaskAsync()
        {
            return await LoadAdAsync(OrientationHelper.GetOrientation());
        }

        /// <summary>
        /// Logs the current ad with the orientation at the time of the timer tick, which can differ
        /// from the orientation the ad was loaded for.
        /// </summary>
        private async void LogImpression(string appKey)
        {
            await _networkManager.LogAdImpression(_currentAd, OrientationHelper.GetOrientation());
        }

        public IAsyncOperation<InterstitialAdInfo> ShowAdAsync(ApplicationViewOrientation orientation)
        {
            return ShowAdTaskAsync(orientation).AsAsyncOperation();
        }

        /// <summary>
        /// Shares its initialization checks with LoadAdTaskAsync. After those, it returns null
        /// without any event while another interstitial is on screen.
        /// </summary>
        private async Task<InterstitialAdInfo> ShowAdTaskAsync(ApplicationViewOrientation orientation)
        {
            if (TelvoVanClientImpl.Status == InitializationState.NOT_INITIALIZED)
            {
                IsShowAdRequested = true;
                DelayedAdOrientation = orientation;
                throw new Exception(NotInitializedString);
            }

            if (TelvoVanClientImpl.Status == InitializationState.IN_PROGRESS)
            {
                IsShowAdRequested = true;
                DelayedAdOrientation = orientation;
            }

            await TryInitializingNetworkManager();

            if (TelvoVanClientImpl.IsInterstitialShowing)
            {
                return null;
            }
            if (_networkManager != null)
            {
                try
                {
                    _networkManager.ScreenInformation = DisplayManager.GetScreenInformation();
                }
                catch { }
            }

            // A cached ad already raised AdLoaded when it was loaded, so only the network path
            // raises it here.
            if (InterstitialAdCacher.IsAdAvailable())
            {
                InterstitialCachedAd ad = InterstitialAdCacher.GetAd();
                _currentAd = ad.AdInfo;
                _cachedBitmapImage = ad.Image;
            }
            else
            {
                // On the network path, a null result, a "noAd" status and an empty ImageURL each
                // end the call with null and a matching event, before the popup is touched.
                _currentAd = await _networkManager?.LoadNewAdAsync(orientation);
                if (_currentAd == null)
                {
                    OnAdLoadingError(new Exception("Network error probably occured"));
                    return null;
                }
                else if (_currentAd.Status == "noAd")
                {
                    OnNoAd(new NoAdEventArgs(TelvoVanClientImpl.NoAdMessage));
                    return null;
                }
                else if (string.IsNullOrEmpty(_currentAd.ImageURL))
                {
                    OnAdLoadingError(new Exception("Network error probably occured"));
                    return null;
                }
                OnAdLoaded(_currentAd);
            }

            ShowPopup(false);
            return _currentAd;
        }

        public IAsyncOperation<InterstitialAdInfo> ShowAdAsync()
        {
            return ShowAdTaskAsync().AsAsyncOperation();
        }

        private async Task<InterstitialAdInfo> ShowAdTaskAsync()
        {
            return await ShowAdAsync(OrientationHelper.GetOrientation());
        }

        /// <summary>
        /// The showing flag is set before the popup opens, so a concurrent ShowAdAsync returns
        /// early. Both timers start from this moment.
        /// </summary>
        private void ShowPopup(bool bitmapAvailable)
        {
            TelvoVanClientImpl.IsInterstitialShowing = true;
            _delayTimer.Start();

            ConfigurePopup(bitmapAvailable);
            InterstitialPopup.IsOpen = true;

            _loggingTimer.Start();
        }

        private void ConfigurePopup(bool bitmapAvailable)
        {
            // With no ad or no image URL, the popup's existing child stays in place.
            if (string.IsNullOrEmpty(_currentAd?.ImageURL))
            {
                return;
            }

            // bitmapAvailable chooses between showing the cached bitmap and letting the control
            // load ImageURL itself. Each call builds a new control and attaches new handlers to
            // it.
            var interstitialUC = bitmapAvailable ? new InterstitialUserControl(_cachedBitmapImage) : new InterstitialUserControl(_currentAd.ImageURL);
            interstitialUC.CloseTapped += InterstitialUserControl_CloseTapped;
            interstitialUC.AdTapped += InterstitialUserControl_AdTapped;
            InterstitialPopup.Child = interstitialUC;
        }

        private async void InterstitialUserControl_AdTapped(object sender, TappedRoutedEventArgs e)
        {
            // Taps within the first second after opening, or with no current ad, are ignored; an
            // ad without a target Url is not clickable.
            if (!_delayTimer.IsEnabled && _currentAd != null)
            {
                if (!string.IsNullOrEmpty(_currentAd.Url))
                {
                    OnAdClick(_currentAd);

                    // AdClicked fires before the launch, and the launched address is the click-log
                    // URI from the network manager rather than the ad's Url. A launch failure is
                    // swallowed, so the event has already fired.
                    var clickUri = _networkManager.GetClickLogRequestUri(_currentAd.SizedAdId, OrientationHelper.GetOrientation());
                    try
                    {
                        await Launcher.LaunchUriAsync(clickUri);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void InterstitialUserControl_CloseTapped(object sender, TappedRoutedEventArgs e)
        {
            ClosePopup();
        }

        /// <summary>
        /// Closing is queued on the dispatcher captured in Initialize, so Close can be called from
        /// a background thread.
        /// </summary>
        private async void ClosePopup()
        {
            await _dispatcher.RunAsync(CoreDispatcherPriority.Normal, CloseUI);
        }

        /// <summary>
        /// Rebuilds the popup content for the new orientation from the ad's image URL; with no ad,
        /// ConfigurePopup leaves the popup unchanged.
        /// </summary>
        private void InterstitialAd_OrientationChanged(DisplayInformation sender, object args)
        {
            ConfigurePopup(false);
        }

        /// <summary>
        /// AdClosed is raised even if closing the popup throws, and carries the last shown ad.
        /// </summary>
        private void CloseUI()
        {
            try
            {
                InterstitialPopup.IsOpen = false;
                TelvoVanClientImpl.IsInterstitialShowing = false;
            }
            catch
            {
            }
            OnClosed(_currentAd);
        }
    }
}
