#pragma warning disable
using System;
using System.Threading.Tasks;
using System.Net.Http;
using TelvoVan.Common.Models;
using TelvoVan.Common.Core;
using Windows.UI.Xaml.Media;
using System.Runtime.CompilerServices;
using TelvoVan.Interstitials.Core;
using TelvoVan;
namespace TelvoVan {
    /// <summary>
    /// What TelvoVanClient's statics forward to, with the state the SDK's ads share: the app key, the
    /// status, the settings and installation info, the campaign mode and whether an interstitial is
    /// showing.
    /// </summary>
    internal static class TelvoVanClientImpl {
        internal const string ControlVersion = "10.2.0.6";
        internal const string DevPlatform = "W10XAML";
        private const string SettingsVersion = "8.1.0.0";
        internal const string NoAdMessage = "No ad is currently available";

        /// <summary>
        /// The settings are loaded once on first access and kept for the rest of the process.
        /// </summary>
        internal static ControlSettings AdControlSettings => _adControlSettings ?? (_adControlSettings = SettingsManager.GetSettings(SettingsVersion, false));
        private static ControlSettings _adControlSettings;

        public static InitializationState Status { get; set; } = InitializationState.NOT_INITIALIZED;

        internal static string AppKey { get; private set; }

        internal static bool IsInterstitialShowing = false;

        internal static event EventHandler OnInitialized;


        internal static readonly AsyncLazy<InstallationInfo> LazyInstallationInfo = new AsyncLazy<InstallationInfo>(async () =>
        {
            return await SettingsManager.GetInstallationInfo(AdControlSettings.InstallationId.ToString("N"), DevPlatform, ControlVersion);
        });

        internal static CampaignFilterMode CmpReportingMode = CampaignFilterMode.AllCampaigns;

        /// <summary>
        /// Initialize Ad library
        /// </summary>
        /// <param name="appKey">Your application key</param>
        public static async void Initialize(string appKey)
        {
            Status = InitializationState.IN_PROGRESS;
            AppKey = appKey;
            await ReportInstallation(AppKey);
            RaiseOnInitialized();
        }

        /// <summary>
        /// Initialize Ad library
        /// </summary>
        /// <param name="appKey">Your application key</param>
        /// <param name="campaignIdReportingMode">Controls how campaigns are reported</param>
        public static async void Initialize(string appKey, CampaignFilterMode campaignIdReportingMode)
        {
            Status = InitializationState.IN_PROGRESS;
            AppKey = appKey;
            // The mode is set before the report so that code running during the report sees it.
            CmpReportingMode = campaignIdReportingMode;
            await ReportInstallation(AppKey);
            RaiseOnInitialized();
        }

        private static void RaiseOnInitialized()
        {
            // The status turns INITIALIZED once the report attempt ends, whether or not it
            // succeeded.
            Status = InitializationState.INITIALIZED;
            OnInitialized?.Invoke(null, EventArgs.Empty);
        }

        private static async Task ReportInstallation(string appKey)
        {
            var networkManager = new InterstitialNetworkManager(new HttpClient()) { AppKey = appKey };

            // Detection of screen size
            try
            {
                networkManager.ScreenInformation = DisplayManager.GetScreenInformation();
            }
            catch
            {
                // If we fail to detect it, we send default values
            }

            // The installation info is created once and shared by every caller.
            networkManager.InstallationInfo = await LazyInstallationInfo;

            // The persisted flag stops a repeat report across app runs, and the in-memory state
            // stops a second report while one is still running in this process.
            if (!AdControlSettings.IsInstallationReported && InstallationState.State == ReportingState.Idle)
            {
                // The state moves to Reporting before the await, so a second Initialize call that
                // gets here meanwhile skips the report.
                InstallationState.State = ReportingState.Reporting;

                // The flag is saved only when the service confirms the report, so an unconfirmed
                // report is sent again on a later launch.
                if (await networkManager.LogInstallation(OrientationHelper.GetOrientation()))
                {
                    //Installation was reported successfuly
                    AdControlSettings.IsInstallationReported = true;
                    SettingsManager.SaveSettings(AdControlSettings);
                }

                // The state is Finished even when the report fails, so a failed report is not
                // retried in this process, though the persisted flag stays false for the next run.
                InstallationState.State = ReportingState.Finished;
            }
        }
    }
}
#pragma warning restore
