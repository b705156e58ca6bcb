/*
 * Collects device facts and flattens them into form fields for a request. The constructor fills
 * the screen size and user agent through work run on the UI thread, then fills the model and the
 * mobile operator. The OS version is parsed on first read and then cached, while connection
 * details are read fresh from the network on each call. ConnectionType and OsVersion can be
 * overridden by setting them, but ConnInfo, which AsUrlPost uses, reads the live network profile
 * whatever ConnectionType holds.
 */
using System;
using Windows.Storage;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml;
using Windows.Networking.Connectivity;
using System.Threading.Tasks;
using Windows.Graphics.Display;
using System.Collections.Generic;
using Windows.System.Profile;
using DraleRel.utils;
using Windows.Security.ExchangeActiveSyncProvisioning;

namespace DraleRel
{
    class DeviceInfo : IDeviceInfo
    {
        private string osVersion;

        /// <summary>
        /// Defaults to 1, so SoundEnabled is true until a caller sets the volume to 0.
        /// </summary>
        public double Volume { get; set; } = 1;

        public string UserAgent { get; private set; }

        public double ScreenWidth { get; set; }

        public double ScreenHeight { get; set; }

        public string NetworkOperator { get; private set; }

        public ConfigConnectionType ConnectionType
        {
            get
            {
                // Once a value has been set, it is returned from then on. Otherwise the current
                // profile is read on every call and never cached.
                if (connectionType.HasValue) return connectionType.Value;
                var profile = NetworkInformation.GetInternetConnectionProfile();
                // With no internet profile the result is OTHER. Interface types 71 and 6 both
                // count as WIFI, and any other type counts as OTHER.
                if (profile == null)
                {
                    return ConfigConnectionType.OTHER;
                }
                else
                {
                    switch (profile.NetworkAdapter.IanaInterfaceType)
                    {
                        case 71:
                        case 6:
                            return ConfigConnectionType.WIFI;
                        default:
                            return ConfigConnectionType.OTHER;
                    }
                }
            }
            set
            {
                // A set type is reported in place of the one read from the network.
                this.connectionType = value;
            }
        }

        /// <summary>
        /// Null until the ConnectionType setter runs. The setter takes a non-nullable value, so the
        /// field cannot go back to null.
        /// </summary>
        private ConfigConnectionType? connectionType;

        /// <summary>
        /// Builds the type and detail pair for AsUrlPost. Interface types 6 and 71 give wifi/WIFI.
        /// Otherwise a WWAN profile maps its data class, such as Hsdpa to mobile/HSDPA, and
        /// anything else, including no profile, gives mobile/UNKNOWN.
        /// </summary>
        private ConnectionInfo ConnInfo
        {
            get
            {
                var profile = NetworkInformation.GetInternetConnectionProfile();
                if (profile != null)
                {
                    switch (profile.NetworkAdapter.IanaInterfaceType)
                    {
                        case 6:
                        case 71:
                            return new ConnectionInfo(Constants.CONNECTION_TYPE_WIFI, Constants.CONNECTION_WIFI);
                        default:
                            if (profile.IsWwanConnectionProfile)
                            {
                                var connection = Constants.CONNECTION_UNKNOWN;
                                // Data classes are matched one case at a time. A class with no
                                // case here, or a value combining several WwanDataClass flags,
                                // falls to default as UNKNOWN.
                                switch (profile.WwanConnectionProfileDetails.GetCurrentDataClass())
                                {
                                    case Windows.Networking.Connectivity.WwanDataClass.Edge:
                                        connection = Constants.CONNECTION_EDGE;
                                        break;
                                    case Windows.Networking.Connectivity.WwanDataClass.Gprs:
                                        connection = Constants.CONNECTION_GPRS;
                                        break;
                                    case Windows.Networking.Connectivity.WwanDataClass.Cdma1xEvdo:
                                        connection = Constants.CONNECTION_EVDO;
                                        break;
                                    case Windows.Networking.Connectivity.WwanDataClass.Cdma1xEvdoRevA:
                                        connection = Constants.CONNECTION_EVDOA;
                                        break;
                                    case Windows.Networking.Connectivity.WwanDataClass.Cdma1xRtt:
                                        connection = Constants.CONNECTION_1XRTT;
                                        break;
                                    case Windows.Networking.Connectivity.WwanDataClass.Cdma1xEvdoRevB:
                                        connection = Constants.CONNECTION_EVDOB;
                                        break;
                                    case Windows.Networking.Connectivity.WwanDataClass.Hsdpa:
                                        connection = Constants.CONNECTION_HSDPA;
                                        break;
                                    case Windows.Networking.Connectivity.WwanDataClass.Hsupa:
                                        connection = Constants.CONNECTION_HSUPA;
                                        break;
                                    case Windows.Networking.Connectivity.WwanDataClass.Umts:
                                        connection = Constants.CONNECTION_UMTS;
                                        break;
                                    case Windows.Networking.Connectivity.WwanDataClass.LteAdvanced:
                                        connection = Constants.CONNECTION_LTE;
                                        break;
                                    case Windows.Networking.Connectivity.WwanDataClass.Cdma3xRtt:
                                        connection = Constants.CONNECTION_3XRTT;
                                        break;
                                    case Windows.Networking.Connectivity.WwanDataClass.CdmaUmb:
                                        connection = Constants.CONNECTION_UMB;
                                        break;
                                    case Windows.Networking.Connectivity.WwanDataClass.Cdma1xEvdv:
                                        connection = Constants.CONNECTION_EVDV;
                                        break;
                                    default:
                                        connection = Constants.CONNECTION_UNKNOWN;
                                        break;
                                }
                                return new ConnectionInfo(Constants.CONNECTION_TYPE_MOBILE, connection);
                            }
                            return new ConnectionInfo(Constants.CONNECTION_TYPE_MOBILE, Constants.CONNECTION_UNKNOWN);
                    }
                }
                else
                {
                    return new ConnectionInfo(Constants.CONNECTION_TYPE_MOBILE, Constants.CONNECTION_UNKNOWN);
                }
            }
        }

        public string OsVersion
        {
            get
            {
                // Parsing runs only while nothing is cached, so a value set through the setter is
                // never replaced.
                if (this.osVersion == null)
                {
                    var version = ulong.Parse(AnalyticsInfo.VersionInfo.DeviceFamilyVersion);
                    var major = (version & 0xFFFF000000000000L) >> 48;
                    var minor = (version & 0x0000FFFF00000000L) >> 32;
                    var build = (version & 0x00000000FFFF0000L) >> 16;
                    var revision = version & 0x000000000000FFFFL;
                    this.osVersion = String.Format("{0}.{1}.{2}.{3}", major, minor, build, revision);
                }

                return this.osVersion;
            }
            set
            {
                this.osVersion = value;
            }
        }

        public DeviceInfo()
        {
            // The UI-thread work completes this once the user agent is set, which lets the
            // constructor wait for it when running off the UI thread.
            var done = new TaskCompletionSource<bool>();
            // Screen and WebView work must run on the UI thread, and off it the result is waited
            // on synchronously. On the UI thread a wait would block the page load that the user
            // agent needs, so there the user agent is filled in once that page has loaded.
            bool onUIThread = Window.Current != null;
            var uiWork = MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
            {
                var localSettings = ApplicationData.Current.LocalSettings;
                // Bounds are in view pixels, so multiplying by the scale and rounding gives
                // physical pixels: a width of 1280 at a scale of 1.5 becomes 1920.
                var rawPixelsPerViewPixel = DisplayInformation.GetForCurrentView().RawPixelsPerViewPixel;
                this.ScreenWidth = Math.Round(Window.Current.Bounds.Width * rawPixelsPerViewPixel);
                this.ScreenHeight = Math.Round(Window.Current.Bounds.Height * rawPixelsPerViewPixel);

                // The user agent is kept in local settings, so the hidden WebView page load runs
                // only while no value is stored. Later instances read the stored value directly.
                if (!localSettings.Values.ContainsKey("zenteza_user_agent"))
                {
                    var webView = new WebView();
                    webView.NavigateToString("<html></html>");
                    TaskCompletionSource<bool> navigated = new TaskCompletionSource<bool>();
                    // The await below resumes once LoadCompleted fires. Only then does the eval
                    // script read navigator.userAgent, and its string result is stored.
                    webView.LoadCompleted += (object s, Windows.UI.Xaml.Navigation.NavigationEventArgs arg) =>
                    {
                        navigated.SetResult(true);
                    };
                    {
                        await navigated.Task;
                    }
                    ApplicationData.Current.LocalSettings.Values["zenteza_user_agent"] = await webView.InvokeScriptAsync("eval", new[] { "navigator.userAgent;" });
                }
                this.UserAgent = (string)ApplicationData.Current.LocalSettings.Values["zenteza_user_agent"];
                done.SetResult(true);
            });
            // Off the UI thread the task is always waited on. On the UI thread only an already
            // finished task is waited on, which rethrows any failure without blocking; otherwise
            // UserAgent stays null until the load ends.
            if (!onUIThread || uiWork.IsCompleted) uiWork.GetAwaiter().GetResult();

            var device = new EasClientDeviceInformation();
            // Joins the manufacturer and the product name with a comma, such as "Maker,Model X".
            this.Model = String.Format("{0},{1}", device.SystemManufacturer, device.SystemProductName);

            // Only WWAN profiles whose interface type is 243 or 244 and that list at least one
            // network name set the operator, using the first name. A later match overwrites an
            // earlier one, and with no match NetworkOperator stays null.
            foreach (var profile in NetworkInformation.GetConnectionProfiles())
            {
                switch (profile.IsWwanConnectionProfile)
                {
                    case true:
                        if (profile.NetworkAdapter.IanaInterfaceType == 244 || profile.NetworkAdapter.IanaInterfaceType == 243)
                        {
                            if (profile.GetNetworkNames().Count > 0)
                            {
                                this.NetworkOperator = profile.GetNetworkNames()[0];
                            }
                        }
                        break;
                }
            }
            // Waits again for the UI-thread task before the object is returned, off the UI thread.
            if (!onUIThread) done.Task.GetAwaiter().GetResult();
        }

        public Dictionary<string, string> AsUrlPost()
        {
            // Read once so that Type and Detail come from the same profile lookup.
            var connInfo = this.ConnInfo;
            // Numbers use the invariant culture, so a volume of 0.5 is sent as "0.5" under any
            // locale. SoundEnabled is lower-cased to "true" or "false", and UserAgent or
            // NetworkOperator go in as null values if they were never filled.
            return new Dictionary<string, string> { { "deviceInfo[osVersion]", this.OsVersion },
                { "deviceInfo[connection]" , connInfo.Type },
                { "deviceInfo[connectionDetail]" , connInfo.Detail },
                { "deviceInfo[platform]" , "windows" },
                { "deviceInfo[dim][width]" , ScreenWidth.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "deviceInfo[dim][height]" , ScreenHeight.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "deviceInfo[volume]", Volume.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "deviceInfo[userAgent]", UserAgent },
                { "deviceInfo[model]", Model},
                { "deviceInfo[soundEnabled]", SoundEnabled.ToString().ToLower()},
                { "deviceInfo[networkOperator]", NetworkOperator}};
        }

        public string Model { get; private set; }

        /// <summary>
        /// Only a volume of exactly 0 counts as silent; any other value, such as 0.01, reports
        /// sound as enabled.
        /// </summary>
        public bool SoundEnabled => Volume != 0;
    }
}
