// Stand-in for Windows.System (launcher, device profile, user profile, display requests, power) of the Windows
// Runtime: a launched URI is written as one line to standard output; the device is a Windows 10 desktop with no
// battery unless the host's part sets one (PowerManager.SimulateBattery); the user has the advertising id turned off
// and the language of the process's culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.System
{
    public static partial class Launcher
    {
        /// <summary>The system opens the URI in its handler (a browser, the store…): here it is written to standard output.</summary>
        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri)
        {
            Console.WriteLine("[launcher] " + uri.AbsoluteUri);
            return Task.FromResult(true).AsAsyncOperation();
        }
    }
}

namespace Windows.System.Power
{
    public enum BatteryStatus { NotPresent = 0, Discharging = 1, Idle = 2, Charging = 3 }

    public enum EnergySaverStatus { Disabled = 0, Off = 1, On = 2 }

    public static partial class PowerManager
    {
        public static BatteryStatus BatteryStatus { get; private set; } = BatteryStatus.NotPresent;
        public static EnergySaverStatus EnergySaverStatus { get; private set; } = EnergySaverStatus.Disabled;
        public static int RemainingChargePercent { get; private set; } = 100;

        /// <summary>The host's part: the device's battery and energy saver from now on (BatteryStatus.NotPresent: no
        /// battery, as a desktop reports it).</summary>
        public static void SimulateBattery(BatteryStatus status, EnergySaverStatus energySaver, int remainingChargePercent)
        {
            BatteryStatus = status;
            EnergySaverStatus = energySaver;
            RemainingChargePercent = remainingChargePercent;
        }
    }
}

namespace Windows.System.Profile
{
    public static partial class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new AnalyticsVersionInfo();
    }

    public sealed partial class AnalyticsVersionInfo
    {
        internal AnalyticsVersionInfo() { }

        public string DeviceFamily => "Windows.Desktop";

        /// <summary>Windows 10 version 10.0.16299.0 (the release of UniversalApiContract 5), four 16-bit parts in one number.</summary>
        public string DeviceFamilyVersion => ((10UL << 48) | (0UL << 32) | (16299UL << 16) | 0UL).ToString(CultureInfo.InvariantCulture);
    }
}

namespace Windows.System.UserProfile
{
    public static partial class AdvertisingManager
    {
        /// <summary>Empty: the user has turned the advertising id off.</summary>
        public static string AdvertisingId => "";
    }

    public static partial class GlobalizationPreferences
    {
        /// <summary>The process's UI culture, en-US when it has none.</summary>
        public static IReadOnlyList<string> Languages =>
            new[] { string.IsNullOrEmpty(CultureInfo.CurrentUICulture.Name) ? "en-US" : CultureInfo.CurrentUICulture.Name };

        /// <summary>The region of the first language (its last two-letter subtag), US when it names none.</summary>
        public static string HomeGeographicRegion
        {
            get
            {
                var parts = Languages[0].Split('-');
                var region = parts[parts.Length - 1];
                return parts.Length > 1 && region.Length == 2 ? region.ToUpperInvariant() : "US";
            }
        }
    }
}

namespace Windows.System.Display
{
    /// <summary>The parts name the namespace and call nothing in it.</summary>
    public sealed partial class DisplayRequest { }
}

namespace Windows.System.Threading
{
    public enum WorkItemPriority { Low = -1, Normal = 0, High = 1 }
}
