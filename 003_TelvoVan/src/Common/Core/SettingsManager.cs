/*
 * Gathers device, OS, language and connection details into an InstallationInfo on a background
 * task, and loads or creates the per-install ControlSettings. GetSettings reads the stored
 * composite and falls back to CreateSettings, which makes a new installation id and saves it,
 * whenever the record is absent or unreadable, or, with resetConfig, was written by a different
 * control version. SaveSettings writes all three fields as one composite value so they are
 * replaced together.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using TelvoVan.Common.Models;
using Windows.ApplicationModel.Store;
using Windows.Foundation.Metadata;
using Windows.Globalization;
using Windows.Networking.Connectivity;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage;
using Windows.System.Profile;
using Windows.System.UserProfile;

namespace TelvoVan.Common.Core
{
    /// <summary>
    /// Collects device details and keeps the per-install settings in the "_TelvoVan" local settings
    /// container.
    /// </summary>
    internal static class SettingsManager
    {
        [DefaultOverload]
        public static async Task<InstallationInfo> GetInstallationInfo(string installationId, string devPlatform, string controlVersion)
        {
            // Gathering runs on a thread pool task; even when it fails, the object comes back with
            // the fields set before the failure.
            return await Task.Run(async () =>
            {
                InstallationInfo installationInfo = new InstallationInfo();

                try
                {
                    // This block stops at its first throw; a non-numeric version in
                    // GetWindowsVersion, for example, leaves every later field, language and
                    // connection included, unset.
                    installationInfo.VersionInfo = AnalyticsInfo.VersionInfo.DeviceFamilyVersion;
                    installationInfo.InstallationId = installationId;
                    installationInfo.ControlVersion = controlVersion;

                    #region OS

                    installationInfo.OSVersion = OsVersionHelper.GetWindowsVersion();
                    installationInfo.DeviceFamilyName = AnalyticsInfo.VersionInfo.DeviceFamily;

                    EasClientDeviceInformation deviceInformation = new EasClientDeviceInformation();
                    installationInfo.DeviceManufacturer = deviceInformation.SystemManufacturer;
                    installationInfo.DeviceName = deviceInformation.SystemProductName;
                    installationInfo.SystemSku = deviceInformation.SystemSku;
                    // Format "N" gives 32 hex digits without hyphens.
                    installationInfo.DeviceId = deviceInformation.Id.ToString("N");
                    installationInfo.OSPlatform = deviceInformation.OperatingSystem;
                    installationInfo.DevPlatform = devPlatform;
                    installationInfo.DeviceFirmwareVersion = deviceInformation.SystemFirmwareVersion;
                    installationInfo.DeviceHardwareVersion = deviceInformation.SystemHardwareVersion;

                    // Processor architecture is read only on desktop; other device families keep
                    // the field's default value.
                    if (AnalyticsInfo.VersionInfo.DeviceFamily == "Windows.Desktop")
                    {
                        try
                        {
                            _SYSTEM_INFO info = new _SYSTEM_INFO();
                            GetNativeSystemInfo(ref info);
                            installationInfo.ProcessorArchitecture = info.wProcessorArchitecture;
                        }
                        catch
                        {
                            // 0xFFFF marks a failed native call; NetworkManager sends the value as
                            // its number.
                            installationInfo.ProcessorArchitecture = 0xFFFF;
                        }
                    }
                    #endregion

                    #region Locality and Connectivity

                    // The first entry is the user's top preferred language; an empty list throws
                    // and ends this block.
                    Language lang = new Language(GlobalizationPreferences.Languages[0]);
                    installationInfo.PreferredLanguage = lang.LanguageTag;
                    installationInfo.Region = GlobalizationPreferences.HomeGeographicRegion;

                    ConnectionProfile connectionProfile = NetworkInformation.GetInternetConnectionProfile();
                    if (connectionProfile != null)
                    {
                        // The IANA interface type number, sent as text, e.g. "6" for Ethernet.
                        installationInfo.ConnectionType = connectionProfile.NetworkAdapter.IanaInterfaceType.ToString();
                    }
                    #endregion
                }
                catch
                {
                }

                try
                {
                    // Kept in its own try, so a failed campaign lookup leaves the fields above
                    // intact, and a failure above still lets the campaign id be read.
                    installationInfo.CampaignId = await CurrentApp.GetAppPurchaseCampaignIdAsync();
                }
                catch { }

                return installationInfo;
            });
        }

        /// <summary>
        /// resetConfig discards a stored record only when its ControlVersion differs from the given
        /// one; without it, a record from an older version is returned as is. A missing value or
        /// failed cast falls to the catch, which also starts fresh.
        /// </summary>
        public static ControlSettings GetSettings(string controlVersion, bool resetConfig)
        {
            try
            {
                if (!ApplicationData.Current.LocalSettings.Containers.ContainsKey("_TelvoVan") || !ApplicationData.Current.LocalSettings.Containers["_TelvoVan"].Values.ContainsKey("controlSettings"))
                    return CreateSettings(controlVersion);

                ApplicationDataCompositeValue settingsComposite = ApplicationData.Current.LocalSettings.Containers["_TelvoVan"].Values["controlSettings"] as ApplicationDataCompositeValue;
                if (settingsComposite == null || (resetConfig && ((string)settingsComposite["ControlVersion"]) != controlVersion))
                    return CreateSettings(controlVersion);

                // read all settings and create a ControlSettings instance
                return new ControlSettings()
                {
                    InstallationId = (Guid)settingsComposite["InstallationId"],
                    IsInstallationReported = (bool)settingsComposite["IsInstallationReported"],
                    ControlVersion = (string)settingsComposite["ControlVersion"]
                };
            }
            catch
            {
                return CreateSettings(controlVersion);
            }
        }

        /// <summary>
        /// Each call makes a new installation id and overwrites any stored record. A failed save is
        /// ignored, so these settings serve this run but are created anew on the next read.
        /// </summary>
        private static ControlSettings CreateSettings(string controlVersion)
        {
            ControlSettings settings = new ControlSettings
            {
                InstallationId = Guid.NewGuid(),
                ControlVersion = controlVersion,
                IsInstallationReported = false
            };

            try { SaveSettings(settings); }
            catch { }

            return settings;
        }

        public static void SaveSettings(ControlSettings settings)
        {
            // Get the settings container
            var localSettings = ApplicationData.Current.LocalSettings;
            // Opens the container or creates it, so the check below normally passes.
            localSettings.CreateContainer("_TelvoVan", ApplicationDataCreateDisposition.Always);

            if (localSettings.Containers.ContainsKey("_TelvoVan"))
            {
                // create composite setting            
                ApplicationDataCompositeValue settingsComposite = new ApplicationDataCompositeValue();
                // write settings
                settingsComposite["InstallationId"] = settings.InstallationId;
                settingsComposite["IsInstallationReported"] = settings.IsInstallationReported;                
                settingsComposite["ControlVersion"] = settings.ControlVersion;                
                // The whole composite is assigned at once, so the three values are replaced
                // together.
                localSettings.Containers["_TelvoVan"].Values["controlSettings"] = settingsComposite;
            }
        }

        #region Native P/Invoke Declaration

        /// <summary>
        /// Fills the _SYSTEM_INFO structure natively; it is called only on desktop, where its
        /// caller catches any failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetNativeSystemInfo")]
        static extern void GetNativeSystemInfo(ref _SYSTEM_INFO lpSystemInfo);

        #endregion
    }
}
