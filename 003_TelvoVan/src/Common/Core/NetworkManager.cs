/*
 * Base for the ad server clients: it holds the request settings and device data and turns them
 * into a list of name/value request parameters. The parameterless builder adds installation,
 * campaign, screen and ad-unit fields in four separately guarded blocks, so a throw in one block
 * drops only that block's remaining fields. Callers must set InstallationInfo, and optionally
 * ScreenInformation, before asking for parameters; without InstallationInfo an empty list comes
 * back. Derived classes share the injected HttpClient and the fixed Host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using TelvoVan.Banners.Models;
using TelvoVan.Common.Models;
using Windows.Networking.Connectivity;
using Windows.System.UserProfile;

namespace TelvoVan.Common.Core
{
    internal abstract class NetworkManager
    {
        /// <summary>
        /// Fixed host name exposed to derived classes; it is the same for every instance.
        /// </summary>
        protected static string Host
        {
            get { return "s10.adserver.example"; }
        }

        public bool IsTest { get; set; }
        public string AdUnitId { get; set; }
        public string AppKey { get; set; }
        public string AdSize { get; set; }
        public Exception AdLoadingError { get; set; }

        public InstallationInfo InstallationInfo { get; set; }
        public ScreenInformation ScreenInformation { get; set; }

        /// <summary>
        /// Supplied by the creator; this class neither creates nor disposes it.
        /// </summary>
        protected readonly HttpClient httpClient;

        public NetworkManager(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        /// <summary>
        /// Adds an "AppKey" entry from the argument on top of the general list; the argument hides
        /// the AppKey property here, and the general list may already hold a lowercase "appKey"
        /// from that property. An empty value or "0" adds nothing.
        /// </summary>
        protected List<KeyValuePair<string, string>> GetGeneralParameters(string AppKey)
        {
            var parameters = GetGeneralParameters();

            if (!String.IsNullOrEmpty(AppKey) && AppKey != "0")
            {
                parameters.Add(new KeyValuePair<string, string>("AppKey", AppKey));
            }

            return parameters;
        }

        protected List<KeyValuePair<string, string>> GetGeneralParameters()
        {
            var parameters = new List<KeyValuePair<string, string>>();
            // Without installation data nothing else is added either, not even the screen or
            // ad-unit fields.
            if (InstallationInfo == null) return parameters;

            // Entries appended before a throw stay in the list; only those after it in this block
            // are lost.
            try
            {
                parameters.Add(new KeyValuePair<string, string>("InstallationId", InstallationInfo.InstallationId));
                parameters.Add(new KeyValuePair<string, string>("dfVer", InstallationInfo.VersionInfo));
                parameters.Add(new KeyValuePair<string, string>("ControlVersion", InstallationInfo.ControlVersion));
                parameters.Add(new KeyValuePair<string, string>("OSPlatform", InstallationInfo.OSPlatform));
                parameters.Add(new KeyValuePair<string, string>("OSVersion", InstallationInfo.OSVersion));
                parameters.Add(new KeyValuePair<string, string>("DevPlatform", InstallationInfo.DevPlatform));
                parameters.Add(new KeyValuePair<string, string>("r", InstallationInfo.Region));
                parameters.Add(new KeyValuePair<string, string>("ConnectionType", InstallationInfo.ConnectionType));
                // If ProcessorArchitecture throws here, the optional device fields below are skipped
                // as well.
                parameters.Add(new KeyValuePair<string, string>("ProcessorArchitecture", InstallationInfo.ProcessorArchitecture.ToString()));
                parameters.Add(new KeyValuePair<string, string>("PreferredLanguage", InstallationInfo.PreferredLanguage));
                parameters.Add(new KeyValuePair<string, string>("dfn", InstallationInfo.DeviceFamilyName ));
                // Tick count in milliseconds, so repeated requests carry differing values and
                // therefore differing URLs.
                parameters.Add(new KeyValuePair<string, string>("nocache", Environment.TickCount.ToString()));

                if (!string.IsNullOrEmpty(InstallationInfo.DeviceManufacturer))
                    parameters.Add(new KeyValuePair<string, string>("DeviceManufacturer", InstallationInfo.DeviceManufacturer));

                if (!string.IsNullOrEmpty(InstallationInfo.DeviceName))
                    parameters.Add(new KeyValuePair<string, string>("DeviceName", InstallationInfo.DeviceName));

                if (!string.IsNullOrEmpty(InstallationInfo.DeviceFirmwareVersion))
                    parameters.Add(new KeyValuePair<string, string>("DeviceFirmwareVersion", InstallationInfo.DeviceFirmwareVersion));

                if (!string.IsNullOrEmpty(InstallationInfo.DeviceHardwareVersion))
                    parameters.Add(new KeyValuePair<string, string>("DeviceHardwareVersion", InstallationInfo.DeviceHardwareVersion));

                if (!string.IsNullOrEmpty(InstallationInfo.SystemSku))
                    parameters.Add(new KeyValuePair<string, string>("SystemSku", InstallationInfo.SystemSku));
            }
            catch
            {
            }

            try
            {
                // Mode values other than the two named ones are sent as their enum name string.
                switch (TelvoVanClientImpl.CmpReportingMode)
                {
                    case CampaignFilterMode.AllCampaigns:
                        parameters.Add(new KeyValuePair<string, string>("cm", "1"));
                        break;
                    case CampaignFilterMode.ContainingTelvoVanSubstring:
                        parameters.Add(new KeyValuePair<string, string>("cm", "0"));
                        break;
                    default:
                        parameters.Add(new KeyValuePair<string, string>("cm", TelvoVanClientImpl.CmpReportingMode.ToString()));
                        break;
                }

                // In every mode other than AllCampaigns the id is sent only if it contains
                // "telvovan"; a null id throws inside the check and the catch skips it.
                if (TelvoVanClientImpl.CmpReportingMode == CampaignFilterMode.AllCampaigns)
                {
                    // InstallationInfo cannot be null here because the method has already returned
                    // when it was null; only the campaign id needs the check.
                    if (InstallationInfo != null && InstallationInfo.CampaignId != null)
                        parameters.Add(new KeyValuePair<string, string>("cid", InstallationInfo.CampaignId.ToString()));
                }
                else if (IsTelvoVanCampaign(InstallationInfo.CampaignId))
                {
                    parameters.Add(new KeyValuePair<string, string>("cid", InstallationInfo.CampaignId.ToString()));
                }
            }
            catch
            {
            }

            try
            {
                if (ScreenInformation != null)
                {
                    // Zero means unknown and is skipped. Width and height are truncated, so 1366.7
                    // sends "1366"; DPI and diagonal keep two decimals with a dot in any culture,
                    // so 96 sends "96.00".
                    if (ScreenInformation.ResolutionScale != 0)
                        parameters.Add(new KeyValuePair<string, string>("ScaleFactor", ScreenInformation.ResolutionScale.ToString()));

                    if (ScreenInformation.Width != 0.0)
                        parameters.Add(new KeyValuePair<string, string>("ScreenWidth", ((int)ScreenInformation.Width).ToString()));

                    if (ScreenInformation.Height != 0.0)
                        parameters.Add(new KeyValuePair<string, string>("ScreenHeight", ((int)ScreenInformation.Height).ToString()));

                    if (ScreenInformation.DPI != 0.0)
                        parameters.Add(new KeyValuePair<string, string>("DPI", ScreenInformation.DPI.ToString("0.00", CultureInfo.InvariantCulture)));

                    if (ScreenInformation.Diagonal != 0.0)
                        parameters.Add(new KeyValuePair<string, string>("ScreenDiagonal", ScreenInformation.Diagonal.ToString("0.00", CultureInfo.InvariantCulture)));
                }
            }
            catch
            {
            }

            try
            {
                if (!string.IsNullOrEmpty(AdvertisingManager.AdvertisingId))
                    parameters.Add(new KeyValuePair<string, string>("AdvertisingId", AdvertisingManager.AdvertisingId));

                if (!String.IsNullOrEmpty(AppKey) && AppKey != "0")
                    parameters.Add(new KeyValuePair<string, string>("appKey", AppKey));

                if (!String.IsNullOrEmpty(AdUnitId) && AdUnitId != "0")
                    parameters.Add(new KeyValuePair<string, string>("hostappid", AdUnitId));

                // Always sent, as "True" or "False" from bool.ToString.
                parameters.Add(new KeyValuePair<string, string>("istest", IsTest.ToString()));

                if (!String.IsNullOrEmpty(AdSize))
                    parameters.Add(new KeyValuePair<string, string>("adSize", AdSize));
            }
            catch
            {
            }

            return parameters;
        }

        /// <summary>
        /// True only with full internet access; no profile, local-only or constrained connectivity
        /// gives false.
        /// </summary>
        protected bool IsInternetAvailable()
        {
            ConnectionProfile connectionProfile = NetworkInformation.GetInternetConnectionProfile();
            return connectionProfile != null && connectionProfile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
        }

        /// <summary>
        /// Case-insensitive match, so "TelvoVan_spring" qualifies. The id must not be null.
        /// </summary>
        private static bool IsTelvoVanCampaign(string campaignID)
        {
            // ToLowerInvariant keeps the match independent of the device culture.
            return campaignID.ToLowerInvariant().Contains("telvovan");
        }
    }
}
