/*
 * Central singleton of an ad SDK for Windows XAML apps. The app registers banner, interstitial and
 * video providers, calls Initialize once on the UI thread, and then drives ads through the public
 * methods, which forward to BannerManager, InterstitialManager and VideoManager. Persistent values
 * live in one local-settings container that the constructor opens and shares with the statistics
 * recorder and the cross-promotion manager: start counters, provider priority strings, server
 * settings, the ad-free flag and news timestamps. Initialize seeds missing priorities from
 * defaults, sorts providers and hooks network, suspend and resume events; when online it posts a
 * startup request whose response replaces priorities and settings, re-sorts providers and raises
 * the news and settings events. The State field gates the API: most configuration methods require
 * NotInitialized, and most ad methods require any other state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Popups;
using Windows.UI.Xaml.Navigation;
using Windows.Networking.Connectivity;
using Windows.ApplicationModel.Core;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Data.Json;
using System.Diagnostics;

namespace Valrerex.AdSdk
{
    /// <summary>
    /// Reached only through the eagerly created sInstance, because the constructor is private, so
    /// every caller shares one set of managers and one storage container.
    /// </summary>
    public sealed class AdManager : IAdManagerClass
    {
        private static readonly Log Log = new Log("AdManager");
        /// <summary>
        /// Created by the static initializer before any Initialize call, so the constructor touches
        /// only storage and device information, while window-dependent setup waits for Initialize.
        /// </summary>
        private static readonly AdManager sInstance = new AdManager();        
        /// <summary>
        /// Reported to the server in every startup request, next to the app version passed to
        /// Initialize.
        /// </summary>
        private const int SdkVersion = 2;
        #region Storage        
        /// <summary>
        /// Name of the local-settings container that holds every key below; ClearData empties only
        /// this container.
        /// </summary>
        private const string ContainerName = "Valrerex.AdSdk";
        private const string StartCountKey = "StartCount";
        private const string CurrentVersionStartCountKey = "CurrentVersionStartCount";
        /// <summary>
        /// Stores the last seen package version string; when it changes, CurrentVersionStartCount
        /// restarts, so that counter covers launches of the installed version only.
        /// </summary>
        private const string CurrentVersionKey = "CurrentVersion";
        /// <summary>
        /// Each priority key stores a comma-separated list of provider server ids, which
        /// SortProviders splits on ','.
        /// </summary>
        private const string ProviderPriorityKey_Banner = "ProviderPriority_BAN";
        private const string ProviderPriorityKey_Interstitial = "ProviderPriority_INT";
        private const string ProviderPriorityKey_Video = "ProviderPriority_VID";
        /// <summary>
        /// Holds the server settings as a composite value of string entries, restored in the
        /// constructor so the setting getters have values before a new startup response arrives.
        /// </summary>
        private const string SettingsKey = "Settings";
        /// <summary>
        /// Persisted flag read by Initialize; once SetAdFree has stored it, later launches start in
        /// State.AdFree.
        /// </summary>
        private const string AdFreeKey = "AdFree";

        #endregion
        private string DeviceFamily = "Windows.Unknown";

        /// <summary>
        /// Lifecycle of the manager; AssertInitialized and AssertNotInitialized test only against
        /// NotInitialized, and ShowBanners returns early in AdFree.
        /// </summary>
        private enum State
        {
            NotInitialized,
            NoAds,
            ShowAds,
            NetworkOffNoAds,
            NetworkOffWithAds,
            AdFree
        }
        /// <summary>
        /// An empty value means GetPackageName falls back to the package identity name; any
        /// non-empty value replaces that name in startup requests.
        /// </summary>
        private string PreDefinedPackageName = "";   //For Xamarin

        private State mState;

        /// <summary>
        /// Opened in the constructor before any storage property is used; every
        /// Get/SetContainerValue call goes through it.
        /// </summary>
        private ApplicationDataContainer mDataContainer;

        /// <summary>
        /// Records banner requests, impressions and clicks per provider id; cached data is flushed
        /// with SendCached in Initialize and on resume when online.
        /// </summary>
        private StatisticsRecorder mBannerStatistics;
        
        private InterstitialManager mInterstitialManager;
        private VideoManager mVideoManager;

        private BannerManager mBannerManager;
        private CrossPromotionManager mPromotionManager;

        /// <summary>
        /// Fallback priority strings, copied into storage by Initialize only when no list is stored
        /// for that ad type.
        /// </summary>
        private string mDefaultBannerProviderPriority = "";
        private string mDefaultInterstitialProviderPriority = "";
        private string mDefaultVideoProviderPriority = "";

        // After this many milliseconds timer gets reset.
        private const int ProviderResetTime = 5 * 60 * 1000;
        // After this many milliseconds priority list gets reloaded.
        private const int PriorityReloadTime = 60 * 60 * 1000;

        /// <summary>
        /// Server settings by name, filled from the stored composite value at construction and
        /// replaced wholesale by each startup response that carries settings.
        /// </summary>
        private Dictionary<string, string> mSettings = new Dictionary<string, string>();

        private const string StagingServerUrl = "http://staging.ads-backend.example:3000/";
        private const string ProductionServerUrl = "http://ads-backend.example:3000/";

        /// <summary>
        /// Returned by the news getters when their key was never stored.
        /// </summary>
        private const int MinTimestamp = 0;

        /// <summary>
        /// Chooses between the two server URLs in ServerUrl; only settable before Initialize.
        /// </summary>
        private bool mUseStaging;
        private int mAppVersion = 1;
        /// <summary>
        /// Last known connectivity, compared in CheckInternetStatus so the network handlers run
        /// only on a change; volatile because the network-status callback may write it from a
        /// thread other than the UI thread.
        /// </summary>
        private volatile bool mHasInternet;
        /// <summary>
        /// Set when a startup response is processed and read by Application_Resuming; if no
        /// response has arrived it stays DateTime.MinValue, the elapsed time is huge and providers
        /// reset on the next resume.
        /// </summary>
        private DateTime mStartupTime;
        /// <summary>
        /// Set on suspend; resume compares the current time against it to decide whether to send
        /// the startup request again.
        /// </summary>
        private DateTime mSuspendTime;

        /// <summary>
        /// Order matters here: the container must exist before CrossPromotionManager and
        /// StatisticsRecorder receive it and before the cached settings are read.
        /// </summary>
        private AdManager()
        {
            Log.Debug("Constructing AdManager");

            DeviceFamily = GetDeviceFamily();
            Log.Debug("Device family is: {0}", DeviceFamily);

            // Each type's default priority starts as a single provider server id, which stays in
            // use while there is no server data and no SetDefaultPriority call.
            mDefaultBannerProviderPriority = Providers.PubcenterServerId(AdType.Banner);
            mDefaultInterstitialProviderPriority = Providers.PubcenterServerId(AdType.Interstitial);
            mDefaultVideoProviderPriority = Providers.PubcenterServerId(AdType.Video);
            mInterstitialManager = new InterstitialManager(this);
            mVideoManager = new VideoManager(this);
            mBannerManager = new BannerManager(this);

            // The Always disposition opens the existing container or creates it on first run, so
            // mDataContainer is set from here on.
            mDataContainer = ApplicationData.Current.LocalSettings.CreateContainer(ContainerName, ApplicationDataCreateDisposition.Always);
            mPromotionManager = new CrossPromotionManager(this, mDataContainer);
            // Restores the settings saved by the last ProcessStartupResponse; each value is cast
            // back to string, matching how the values are written.
            var settings = GetContainerValue<ApplicationDataCompositeValue>(SettingsKey);
            if (settings != null)
            {
                foreach (var kv in settings)
                    mSettings[kv.Key] = (string)kv.Value;
            }

            mBannerStatistics = new StatisticsRecorder(this, mDataContainer);
        }

        public static AdManager Instance { get { return sInstance; } }

        public static AdManager GetUnityInstance()
        {
            return sInstance;
        }

        #region Storage functions

        /// <summary>
        /// Typed wrappers over the container: each get reads and each set writes immediately, so ++
        /// on StartCount is a stored read followed by a stored write.
        /// </summary>
        private int StartCount { get { return GetContainerValue<int>(StartCountKey); } set { SetContainerValue<int>(StartCountKey, value); } }
        private int CurrentVersionStartCount { get { return GetContainerValue<int>(CurrentVersionStartCountKey); } set { SetContainerValue<int>(CurrentVersionStartCountKey, value); } }
        private string CurrentVersion { get { return GetContainerValue<string>(CurrentVersionKey); } set { SetContainerValue<string>(CurrentVersionKey, value); } }

        private string BannerProviderPriority { get { return GetContainerValue<string>(ProviderPriorityKey_Banner); } set { SetContainerValue<string>(ProviderPriorityKey_Banner, value); } }
        private string InterstitialProviderPriority { get { return GetContainerValue<string>(ProviderPriorityKey_Interstitial); } set { SetContainerValue<string>(ProviderPriorityKey_Interstitial, value); } }
        private string VideoProviderPriority { get { return GetContainerValue<string>(ProviderPriorityKey_Video); } set { SetContainerValue<string>(ProviderPriorityKey_Video, value); } }

        private bool AdFree { get { return GetContainerValue<bool>(AdFreeKey); } set { SetContainerValue<bool>(AdFreeKey, value); } }

        /// <summary>
        /// Unix-time values; when the key is absent, the getter returns MinTimestamp without
        /// calling GetValue.
        /// </summary>
        private int NewsPopupLastShown { get { return GetContainerValue<int>("NewsLastShown", MinTimestamp); } set { SetContainerValue<int>("NewsLastShown", value); } }
        private int NewsLastRead { get { return GetContainerValue<int>("NewsLastRead", MinTimestamp); } set { SetContainerValue<int>("NewsLastRead", value); } }

        /// <summary>
        /// Reads through the container's GetValue extension with no presence check; use the
        /// overload with a default when a key may be absent.
        /// </summary>
        internal T GetContainerValue<T>(string key)
        {
            return mDataContainer.GetValue<T>(key);
        }

        /// <summary>
        /// Checks for the key first; for example, NewsLastRead before any NewsRead call returns
        /// MinTimestamp.
        /// </summary>
        internal T GetContainerValue<T>(string key, T defaultValue)
        {
            if (!mDataContainer.Values.Keys.Contains(key))
                return defaultValue;
            return mDataContainer.GetValue<T>(key);
        }

        /// <summary>
        /// Overwrites any existing entry; the value must be a type local settings can store, such
        /// as int, string, bool or a composite value.
        /// </summary>
        internal void SetContainerValue<T>(string key, T value)
        {
            mDataContainer.Values[key] = value;
        }

        #endregion

        #region Public surface area methods

        /// <summary>
        /// Clears all SDK's values from local storage.
        /// </summary>
        public void ClearData()
        {
            // Allowed only before Initialize, because Initialize reads the counters and priorities
            // from this container.
            AssertNotInitialized();
            mDataContainer.Values.Clear();
        }

        /// <summary>
        /// Sets default ad provider priority order. This will be used when initializing AdManager does not get provider priority information from server.
        /// </summary>
        /// <param name="type">Type of ad.</param>
        /// <param name="list">Default priority order</param>
        public void SetDefaultPriority(AdType type, params string[] list)
        {
            Log.Info("Setting new default list for {0} size {1}", type.ToString(), list.Length);
            // Join turns ("a","b") into "a,b"; with no arguments the result is "", and the current
            // default is kept.
            var newList = string.Join(",", list);
            if (newList != "")
                switch (type)
                {
                    case AdType.Banner: mDefaultBannerProviderPriority = newList; break;
                    case AdType.Interstitial: mDefaultInterstitialProviderPriority = newList; break;
                    case AdType.Video: mDefaultVideoProviderPriority = newList; break;
                }
        }

        /// <summary>
        /// Enables staging usage
        /// </summary>
        public void UseStaging(bool use)
        {
            AssertNotInitialized();
            mUseStaging = use;
        }

        /// <summary>
        /// Overrides the autoatically dectected package name of the game
        /// 
        /// used with Xamarin as the package name is just id not '[studio publisher].[game name]'
        /// </summary>
        public void OverridePackageName(string newPackage)
        {
            // No initialization check; the value is used by the next startup request that
            // CreateStartupRequest builds.
            PreDefinedPackageName = newPackage;
        }

        /// <summary>
        /// Applies one level to this class's log and to each of the three managers.
        /// </summary>
        public void SetLogLevel(LogLevel level)
        {
            Log.LogLevel = level;
            mBannerManager.SetLogLevel(level);
            mInterstitialManager.SetLogLevel(level);
            mVideoManager.SetLogLevel(level);
        }

        /// <summary>
        /// Initializes SDK.
        /// </summary>
        public void Initialize(int appVersion)
        {
            Log.Info("Initializing AdManager.");

            // Any state other than NotInitialized, including AdFree, counts as already
            // initialized.
            if (mState != State.NotInitialized)
                throw new InvalidOperationException("Initialize called twice.");

            // Window.Current is null off the UI thread, which is how this check detects a call
            // from the wrong thread.
            var window = Window.Current;
            if (window == null)
                throw new InvalidOperationException("Initialize must be called from the UI thread.");

            mAppVersion = appVersion;

            // From here on, size changes are forwarded to the promotion and banner managers.
            window.SizeChanged += Window_SizeChanged;

            // Counted before the startup request is built, so the request already includes this
            // launch.
            IncreaseStartupCounters();

            // On first run, or after ClearData, the defaults are stored so that SortProviders has
            // a string to split for each type.
            if (BannerProviderPriority == null)
                BannerProviderPriority = mDefaultBannerProviderPriority;
            if (InterstitialProviderPriority == null)
                InterstitialProviderPriority = mDefaultInterstitialProviderPriority;
            if (VideoProviderPriority == null)
                VideoProviderPriority = mDefaultVideoProviderPriority;
            SortProviders();
            NetworkInformation.NetworkStatusChanged += NetworkInformation_NetworkStatusChanged;
            // Read after subscribing to the status event, so a change during startup still reaches
            // CheckInternetStatus.
            mHasInternet = HasInternetAccess();
            // There're occasions these methods don't trigger when we're running.
            Application.Current.Resuming += Application_Resuming;
            Application.Current.Suspending += Application_Suspending;
            // The ad-free flag wins over connectivity: an ad-free app starts in AdFree even
            // offline, while a normal app that is offline starts in NetworkOffNoAds.
            mState = AdFree ? State.AdFree : mHasInternet ? State.NoAds : State.NetworkOffNoAds;

            // When online, cached banner statistics are flushed and the async startup request
            // starts without being awaited, so settings and priorities from the server arrive
            // after Initialize returns.
            if (mHasInternet)
            {
                mBannerStatistics.SendCached();
                SendStartupRequest();
            }
            else
            {
                // Calling NetworkOff initially to enable banners caching.
                mBannerManager.NetworkOff();
            }

            Application.Current.UnhandledException += ApplicationUnhandledExceptions;
        }

        /// <summary>
        /// Exceptions whose Source equals the checked string are marked handled, so the app keeps
        /// running, and the banner manager is told which provider failed; all other exceptions are
        /// only logged and stay unhandled.
        /// </summary>
        private void ApplicationUnhandledExceptions(object sender, Windows.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            if (e.Exception.Source == "SOMAW10")
            {
                Log.Info("Smaato caused exception, probably network errors. Inform smaato banner provider");
                e.Handled = true;
                if (mBannerManager != null)
                {
                    mBannerManager.BannerException(Providers.SmaatoServerId(AdType.Banner));
                }
                return;
            }
            else
            {
                Log.Error("Unhandeled exception during application run: {0}", e.Message);
            }
        }

        private void LogMissingSetting(string name)
        {
            Log.Info("Setting \"{0}\" was not received from the server; using the default.", name);
        }

        /// <summary>
        /// Get integer SDK setting. Use this method to get configuration values from the server.
        /// These values can be modified at our administration panel and will be synced on the next SDK initialization.
        /// </summary>
        public int GetIntSetting(string name, int defaultValue)
        {
            // Throws before Initialize, even though the constructor has already loaded the stored
            // settings.
            AssertInitialized();
            string value;
            // Values are stored as strings and parsed on each call: "42" gives 42, while "4x" or
            // "99999999999" throws in int.Parse, is logged, and defaultValue is returned.
            if (mSettings.TryGetValue(name, out value))
            {
                try
                {
                    return int.Parse(value);
                }
                catch (Exception e)
                {
                    Log.Error("Couldn't parse setting \"{0}\"=\"{1}\" as integer: {2}", name, value, e.Message);
                }
            }
            else
                LogMissingSetting(name);
            return defaultValue;
        }

        /// <summary>
        /// Get string SDK setting. Use this method to get configuration values from the server.
        /// These values can be modified at our administration panel and will be synced on the next SDK initialization.
        /// </summary>
        public string GetStringSetting(string name, string defaultValue)
        {
            AssertInitialized();
            string value;
            if (mSettings.TryGetValue(name, out value))
                return value;
            else
                LogMissingSetting(name);
            return defaultValue;
        }

        public void SetAdFree()
        {
            // HandleAdFree checks the state, so calls after the first one change nothing.
            HandleAdFree();
        }

        public void ShowBanners()
        {
            // Promotions are allowed before the ad-free check, so an ad-free app still permits
            // cross promotions.
            mPromotionManager.AllowPromotions(true);
            if (mState == State.AdFree)
            {
                Log.Info("This is adFree version. No ads to be shown");
                return;
            }
            AssertInitialized();
            // No banner provider was added before Initialize, so nothing is shown.
            if (!mBannerManager.HasProviders)
            {
                Log.Error("No banner provides configured");
                return;
            }
            mBannerManager.ShowBanners();
        }

        public void HideBanners()
        {
            // Banners are hidden first and then promotions are disallowed, the reverse order of
            // ShowBanners.
            AssertInitialized();
            mBannerManager.HideBanners();
            mPromotionManager.AllowPromotions(false);
        }

        public void SetBannerBlock(bool block)
        {
            AssertInitialized();
            mBannerManager.ToggleBannerBlock(block);
        }

        public void LoadInterstitial()
        {
            AssertInitialized();
            if (!mInterstitialManager.HasProviders)
            {
                Log.Error("LoadInterstitial called, but no configured providers in priority list.");
                return;
            }
            HandleLoadInterstitial();
        }

        public void ShowInterstitial()
        {
            AssertInitialized();
            if (!mInterstitialManager.HasProviders)
            {
                Log.Error("ShowInterstitial called, but no configured providers in priority list.");
                return;
            }

            HandleShowInterstitial();
        }

        public bool CanDisplayVideoAds()
        {
            // No initialization check; returns false when the manager reports no video available.
            return mVideoManager != null && mVideoManager.VideoAdsAvailable();
        }

        public bool IsDisplayingVideoAds()
        {
            return mVideoManager != null && mVideoManager.IsVideoPlaybackOngoing();
        }

        public void LoadVideo()
        {
            AssertInitialized();
            if (!mVideoManager.HasProviders)
            {
                Log.Error("LoadVideo called, but no configured providers in priority list.");
                return;
            }
            HandleLoadVideo(false);
        }

        public void LoadAndPlayVideo()
        {
            AssertInitialized();
            // Unlike LoadVideo, a missing provider raises VideoPlaybackFailed, so a caller waiting
            // for playback still gets a callback.
            if (!mVideoManager.HasProviders)
            {
                OnVideoPlaybackFailed();
                Log.Error("LoadVideo called, but no configured providers in priority list.");
                return;
            }
            HandleLoadVideo(true);
        }

        public void ShowVideo()
        {
            AssertInitialized();
            if (!mVideoManager.HasProviders)
            {
                Log.Error("Show Video called, but no configured providers in priority list.");
                return;
            }
            HandleShowVideo();
        }

        public void NewsRead()
        {
            // Stores the current Unix time, which is sent to the server in the next startup
            // request.
            NewsLastRead = Utils.GetUnixTime();
        }

        public void NewsPopupShown()
        {
            NewsPopupLastShown = Utils.GetUnixTime();
        }

        public int GetNewsReadTimestamp()
        {
            return NewsLastRead;
        }

        public int GetNewsShownTimestamp()
        {
            return NewsPopupLastShown;
        }

        /// <summary>
        /// Raised through the On... methods below, which the managers call; handlers receive no
        /// arguments.
        /// </summary>
        public event InterstitialEventHandler InterstitialLoaded;
        public event InterstitialEventHandler InterstitialFinished;
        public event InterstitialEventHandler InterstitialCancelled;
        public event InterstitialEventHandler InterstitialFailed;

        public event VideoEventHandler VideoLoaded;
        public event VideoEventHandler VideoFinished;
        public event VideoEventHandler VideoCancelled;
        public event VideoEventHandler VideoLoadingFailed;
        public event VideoEventHandler VideoPlaybackFailed;

        public event NewsAvailableHandler NewsDataAvailable;
        public event SettingsReceivedHandler SettingsReceived;
        #endregion

        #region Constants

        public string ServerUrl
        {
            get
            {
                // mUseStaging can only change before Initialize, so this address stays the same
                // once requests start.
                return mUseStaging ? StagingServerUrl : ProductionServerUrl;
            }
        }
        #endregion

        #region Events

        internal string GetLocale()
        {
            // The home region from the user's globalization preferences, sent as the locale in
            // startup requests.
            return Windows.System.UserProfile.GlobalizationPreferences.HomeGeographicRegion;
        }

        internal string GetAdvertisingId()
        {
            return Windows.System.UserProfile.AdvertisingManager.AdvertisingId;
        }

        /// <summary>
        /// Each raiser checks for subscribers first, because invoking a null event throws.
        /// </summary>
        internal void OnInterstitialLoaded()
        {
            if (InterstitialLoaded != null)
                InterstitialLoaded();
        }

        internal void OnInterstitialFinished()
        {
            if (InterstitialFinished != null)
                InterstitialFinished();
        }

        internal void OnInterstitialCancelled()
        {
            if (InterstitialCancelled != null)
                InterstitialCancelled();
        }

        internal void OnInterstitialFailed()
        {
            if (InterstitialFailed != null)
                InterstitialFailed();
        }

        internal void OnVideoLoaded()
        {
            if (VideoLoaded != null)
                VideoLoaded();
        }

        internal void OnVideoFinished()
        {
            if (VideoFinished != null)
                VideoFinished();
        }

        internal void OnVideoCancelled()
        {
            if (VideoCancelled != null)
                VideoCancelled();
        }

        internal void OnVideoLoadingFailed()
        {
            if (VideoLoadingFailed != null)
                VideoLoadingFailed();
        }

        internal void OnVideoPlaybackFailed()
        {
            if (VideoPlaybackFailed != null)
                VideoPlaybackFailed();
        }

        internal void RecordClick(AdType type, string adServerId)
        {
            // Only banners are recorded; interstitial and video types match no case and are
            // ignored.
            switch (type)
            {
                case AdType.Banner:
                    mBannerStatistics.RecordClick(adServerId);
                    break;
            }
        }

        internal void RecordImpression(AdType type, string adServerId)
        {
            switch (type)
            {
                case AdType.Banner:
                    mBannerStatistics.RecordImpression(adServerId);
                    break;
            }
        }

        internal void RecordRequest(AdType type, string adServerId)
        {
            switch (type)
            {
                case AdType.Banner:
                    mBannerStatistics.RecordRequest(adServerId);
                    break;
            }
        }
        #endregion

        #region Methods called from Internal events

        private void HandleAdFree()
        {
            // The state guard makes the flag write and the banner manager call happen once; the
            // interstitial and video managers are not told.
            if (mState != State.AdFree)
            {
                mState = State.AdFree;
                AdFree = true;
                mBannerManager.SetAdFree();
            }
        }

        private void HandleNetworkOff()
        {
            mBannerManager.NetworkOff();
        }

        private void HandleNetworkOn()
        {
            mBannerManager.NetworkOn();
        }


        private void HandleLoadInterstitial()
        {
            mInterstitialManager.Load();
        }

        private void HandleShowInterstitial()
        {
            mInterstitialManager.Show();
        }

        private void HandleHideInterstitial()
        {
            mInterstitialManager.Hide();
        }

        private void HandleLoadVideo(bool playAfterLoad)
        {
            mVideoManager.Load(playAfterLoad);
        }

        private void HandleShowVideo()
        {
            mVideoManager.Show();
        }

        private void HandleHideVideo()
        {
            mVideoManager.Hide();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// CallerMemberName fills in the calling method's name, so a call from ClearData produces
        /// "ClearData must be called before Initialize().".
        /// </summary>
        private void AssertNotInitialized([System.Runtime.CompilerServices.CallerMemberName] string function = "")
        {
            if (mState != State.NotInitialized)
                throw new InvalidOperationException(function + " must be called before Initialize().");
        }

        private void AssertInitialized([System.Runtime.CompilerServices.CallerMemberName] string function = "")
        {
            if (mState == State.NotInitialized)
                throw new InvalidOperationException("You must call Initialize() before " + function + "().");
        }

        private void IncreaseStartupCounters()
        {
            var currentVersion = GetVersionString(Windows.ApplicationModel.Package.Current.Id.Version);

            if (currentVersion != CurrentVersion)
            {
                CurrentVersion = currentVersion;
                CurrentVersionStartCount = 0;
            }
            StartCount++;
            CurrentVersionStartCount++;
        }

        private string GetVersionString(Windows.ApplicationModel.PackageVersion version)
        {
            return string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
        }

        /// <summary>
        /// async void, so callers do not wait; a null response means the post failed, and no
        /// priorities or settings change.
        /// </summary>
        private async void SendStartupRequest()
        {
            Log.Info("Sending startup request.");
            var request = CreateStartupRequest();
            var response = await Utils.HttpPostAsync(ServerUrl + "api/startup_request", request);
            if (response != null)
            {
                var result = Json.JSONHelper.ProcessStartupResponse(response);
                ProcessStartupResponse(result);
            }
            else
            {
                Log.Error("Startup request failed.");
            }
        }

        public string GetPackageName()
        {
            
            // A non-empty override takes precedence over the package identity name.
            if (PreDefinedPackageName != "")
                return PreDefinedPackageName;
            else
                return Windows.ApplicationModel.Package.Current.Id.Name;

        }

        private string CreateStartupRequest()
        {
            var packageName = GetPackageName();
            var deviceFamily = GetDeviceFamily();
            var clientInfo = new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation();
            var newsLastRead = NewsLastRead;
            var newsLastShown = NewsPopupLastShown;
            // Builds the JSON body; the counters read here already include the current launch.
            return Json.JSONHelper.CreateStartupRequest(packageName, this.GetLocale(), mAppVersion, SdkVersion, deviceFamily, StartCount, CurrentVersionStartCount, clientInfo.SystemProductName, GetDeviceArchitecture(), GetDeviceFamily(), newsLastRead, newsLastShown);
        }
        /// <summary>
        /// An empty string marks the value as not fetched yet; the first call caches the system's
        /// device family.
        /// </summary>
        private string mDeviceFamily = "";
        public string GetDeviceFamily()
        {
            if (mDeviceFamily.Equals(""))
                mDeviceFamily = Windows.System.Profile.AnalyticsInfo.VersionInfo.DeviceFamily;

            return mDeviceFamily;
        }

        private string mDeviceArchitecture = "";
        public string GetDeviceArchitecture()
        {
            if (mDeviceArchitecture.Equals(""))
                mDeviceArchitecture = Windows.ApplicationModel.Package.Current.Id.Architecture.ToString();
            return mDeviceArchitecture;
        }

        private void SortProviders()
        {
            Log.Info("Sorting providers.");

            // Each stored list is split on commas, so "a,b,c" gives three ids in that order, and
            // an empty stored string gives a single empty id.
            mBannerManager.SortProviders(BannerProviderPriority.Split(','));
            mInterstitialManager.SortProviders(InterstitialProviderPriority.Split(','));
            mVideoManager.SortProviders(VideoProviderPriority.Split(','));
        }

        private void ProcessStartupResponse(Json.StartupResponse response)
        {
            Log.Info("Processing startup response.");
            mStartupTime = DateTime.Now;

            var updated = false;
            // Each non-null list from the server overwrites the stored priority; providers are
            // re-sorted once, and only if any list changed.
            if (response.application != null && response.application.providers != null)
            {
                BannerProviderPriority = response.application.providers;
                updated = true;
            }

            if (response.application != null && response.application.providers_int != null)
            {
                InterstitialProviderPriority = response.application.providers_int;
                updated = true;
            }

            if (response.application != null && response.application.providers_vid != null)
            {
                VideoProviderPriority = response.application.providers_vid;
                updated = true;
            }
            
            if (updated)
                SortProviders();

            if (response.settings != null)
            {
                // Server settings replace the in-memory dictionary completely and are also saved
                // as a composite value, so the next launch starts with them.
                mSettings = response.settings;
                var dict = new ApplicationDataCompositeValue();
                foreach (var kv in mSettings)
                    dict[kv.Key] = kv.Value;
                SetContainerValue(SettingsKey, dict);
            }

            // The promotion list is handed over and the startup placement is shown before the news
            // and settings events fire.
            mPromotionManager.AddPromotionList(response.promotions);
            mPromotionManager.ShowPromotion(PromotionType.ON_STARTUP);

            if (response.news != null && response.news.popup.Count > 0) {
                // Only the first popup is passed, with its double quotes removed, together with
                // the response's news flag.
                NewsDataAvailable?.Invoke(response.news.popup[0].Replace("\"", ""), response.news.@new);
            }
            // Raised after every processed response, even one that carried no settings.
            SettingsReceived?.Invoke();

        }

        public bool HasInternetAccess()
        {
            ConnectionProfile profile = NetworkInformation.GetInternetConnectionProfile();
            // True only when the current internet profile reports full internet access; no
            // profile, or a local-only or constrained connection, counts as offline.
            return profile != null && profile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
        }

        public void SkipAd(AdType type)
        {
            switch (type)
            {
                case AdType.Banner:
                    mBannerManager.MoveNext();
                    break;
                case AdType.Interstitial:
                    mInterstitialManager.MoveNext();
                    break;
                default:
                    // Any type other than Banner or Interstitial reaches the video manager.
                    mVideoManager.MoveNext();   // Let video manager decide what to do
                    break;
            }
        }

        public bool IsCrossPromotionOpen()
        {
            if (mPromotionManager.IsCrossPromotionOpen())
            {
                Log.Debug("Cross promotion view is open");
                return true;
            }
            Log.Debug("Cross promotion view is closed");
            return false;
        }

        public void ShowCrosspromotion(int placement)
        {
            // The placement arrives as an int, and values that match no PromotionType member are
            // ignored.
            if (!Enum.IsDefined(typeof(PromotionType), placement))
            {
                return;
            }

            if (mPromotionManager != null)
                mPromotionManager.ShowPromotion((PromotionType)placement);
        }

        private void CheckInternetStatus()
        {
            var hasInternet = HasInternetAccess();
            // Acts only on transitions, so repeated notifications with the same status do not
            // notify the banner manager again.
            if (hasInternet != mHasInternet)
            {
                mHasInternet = hasInternet;
                Log.Info("Network status changed to {0}.", mHasInternet ? "on" : "off");
                if (hasInternet)
                    HandleNetworkOn();
                else
                    HandleNetworkOff();
            }
        }

        public void SimulateNetwork(bool networkOn)
        {
            // Calls the handlers directly without updating mHasInternet, so the next real check
            // still compares against the last status actually observed.
            if (networkOn)
                HandleNetworkOn();
            else
                HandleNetworkOff();
        }
        #endregion

        #region Callbacks

        void NetworkInformation_NetworkStatusChanged(object sender)
        {
            CheckInternetStatus();
        }

        void Application_Suspending(object sender, Windows.ApplicationModel.SuspendingEventArgs e)
        {
            Log.Info("Application suspending.");
            mPromotionManager.ClosePromotion();
            mBannerManager.PauseBanners();
            // The stored suspend time feeds the reload check in Application_Resuming; banners stay
            // paused until StartBanners runs on resume.
            mSuspendTime = DateTime.Now;
        }

        void Application_Resuming(object sender, object e)
        {
            Log.Info("Application resuming.");
            IncreaseStartupCounters();
            var now = DateTime.Now;
            var timeAfterStartup = (now - mStartupTime).TotalMilliseconds;
            // A resume 7 minutes after the last startup response gives 420000 ms, which exceeds
            // ProviderResetTime of 300000 ms, so all three managers reset.
            if (timeAfterStartup > ProviderResetTime)
            {
                mBannerManager.Reset();
                mInterstitialManager.Reset();
                mVideoManager.Reset();
            }
            // Checked here too, because the network event may not fire while the app runs, as the
            // comment on the resume hooks notes.
            CheckInternetStatus();
            if (mHasInternet)
            {
                Log.Info("Application resuming - Send cached data");
                mBannerStatistics.SendCached();
                Log.Info("Application resuming - Show startup promotion");
                mPromotionManager.ShowPromotion(PromotionType.ON_STARTUP);
                var timeAfterSuspend = (now - mSuspendTime).TotalMilliseconds;
                // After a 2-hour suspension, 7200000 ms exceeds PriorityReloadTime of 3600000 ms,
                // so priorities and settings are requested again.
                if (timeAfterSuspend > PriorityReloadTime)
                {
                    Log.Info("Application resuming - Send startup request");
                    SendStartupRequest();
                }
            }
            Log.Info("Application resuming - Start banners");
            // Banners restart whether the device is online or not.
            mBannerManager.StartBanners();
        }

        void Window_SizeChanged(object sender, Windows.UI.Core.WindowSizeChangedEventArgs e)
        {
            var width = e.Size.Width;
            var height = e.Size.Height;
            mPromotionManager.SizeChanged(width, height);
            mBannerManager.SizeChanged(width, height);
        }

        #endregion

        #region Ad Provider Configs

        public void AddMicrosoftBannerProvider(string applicationId, string adUnitId, MicrosoftBannerSize size)
        {
            // Must run before Initialize so that SortProviders sees the provider; exceptions from
            // the provider constructor propagate here, whereas the adders with try blocks only log
            // them.
            AssertNotInitialized();

            var banner = new MicrosoftBannerProvider(applicationId, adUnitId, size);
            mBannerManager.AddProvider(banner);
        }

        public void AddMicrosoftInterstitialProvider(string applicationId, string adUnitId)
        {
            AssertNotInitialized();
            try
            {
                var interstitial = new MicrosoftInterstitialProvider(applicationId, adUnitId);
                mInterstitialManager.AddProvider(interstitial);
            }
            catch (Exception e)
            {
                Log.Error("Error occured while tryingin to configure Microsoft Interstitial Provider.");
                Log.Error(e.Message);
            }
        }

        public void AddMicrosoftVideoProvider(string applicationId, string adUnitId)
        {
            AssertNotInitialized();
            try
            {
                var vprovider = new MicrosoftVideoProvider(applicationId, adUnitId);
                mVideoManager.AddProvider(vprovider);
            }
            catch (Exception e)
            {
                Log.Error("Error occured while tryingin to configure Microsoft Video Provider.");
                Log.Error(e.Message);
            }
        }

        public void AddTelvoVanBannerProvider(string appKey, string adUnitId, int height)
        {
            AssertNotInitialized();

            var banner = new TelvoVanBannerProvider(appKey, adUnitId, height);
            mBannerManager.AddProvider(banner);
        }

        public void AddTelvoVanInterstitialProvider(string appKey, string adUnitId)
        {
            AssertNotInitialized();

            var interstitial = new TelvoVanInterstitialProvider(appKey, adUnitId);
            mInterstitialManager.AddProvider(interstitial);
        }

        public void AddSmaatoBannerProvider(int publisherId, int adSpaceId, SmaatoBannerSize size)
        {
            AssertNotInitialized();

            var banner = new SmaatoBannerProvider(publisherId, adSpaceId, size);

            mBannerManager.AddProvider(banner);
        }
            
        public void AddSmaatoInterstitialProvider(int publisherId, int adSpaceId)
        {
            AssertNotInitialized();

            var interstitial = new SmaatoInterstitialProvider(publisherId, adSpaceId);
            mInterstitialManager.AddProvider(interstitial);
        }

        public void AddZentezaVideoProvider(string appId)
        {
            AssertNotInitialized();
            try
            {
                var provider = new ZentezaVideoProvider(appId);
                mVideoManager.AddProvider(provider);
            }
            catch (Exception e)
            {
                Log.Error("Error occured while tryingin to configure Zenteza Video Provider.");
                Log.Error(e.Message);
            }
        }

        /// <summary>
        /// Has no initialization check, and constructor exceptions are logged rather than thrown;
        /// the panel is handed to the provider constructor.
        /// </summary>
        public void AddAdDealsInterstitialProvider(Panel panel, string appId, string appKey)
        {
            try
            {
                var interstitial = new AdDealsInterstitialProvider(panel, appId, appKey);
                mInterstitialManager.AddProvider(interstitial);
            }
            catch (Exception e)
            {
                Log.Error("Error occured while tryingin to configure Ad Deals interstitial provider.");
                Log.Error(e.Message);
            }
        }

        public void AddAdDealsVideoProvider(Panel panel, string appId, string appKey)
        {
            try
            {
                var provider = new AdDealsVideoProvider(panel, appId, appKey);
                mVideoManager.AddProvider(provider);
            }
            catch (Exception e)
            {
                Log.Error("Error occured while tryingin to configure Ad Deals video provider.");
                Log.Error(e.Message);
            }
        }

        #endregion

    }
}
