// Stand-in for Windows.Networking (connectivity) of the Windows Runtime: one wired connection with internet access,
// which the host's part may take down and bring back (NetworkInformation.SimulateNetwork).
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel { None = 0, LocalAccess = 1, ConstrainedInternetAccess = 2, InternetAccess = 3 }

    public enum WwanDataClass : uint
    {
        None = 0, Gprs = 1, Edge = 2, Umts = 4, Hsdpa = 8, Hsupa = 16, LteAdvanced = 32,
        Cdma1xRtt = 65536, Cdma1xEvdo = 131072, Cdma1xEvdoRevA = 262144, Cdma1xEvdv = 524288, Cdma3xRtt = 1048576,
        Cdma1xEvdoRevB = 2097152, CdmaUmb = 4194304, Custom = 2147483648,
    }

    public delegate void NetworkStatusChangedEventHandler(object sender);

    public static partial class NetworkInformation
    {
        private static readonly ConnectionProfile wired = new ConnectionProfile();

        public static event NetworkStatusChangedEventHandler NetworkStatusChanged;

        /// <summary>The profile that reaches the internet, or null when none does.</summary>
        public static ConnectionProfile GetInternetConnectionProfile() => wired.Connected ? wired : null;

        public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles() => new[] { wired };

        /// <summary>
        /// The host's part: the network drops (false) or comes back (true). When that changes the state,
        /// NetworkStatusChanged is raised on a worker thread, as Windows does; the task ends when the handlers have run.
        /// </summary>
        public static Task SimulateNetwork(bool available)
        {
            lock (wired)
            {
                if (wired.Connected == available) return Task.CompletedTask;
                wired.Connected = available;
            }
            return Task.Run(() => NetworkStatusChanged?.Invoke(null));
        }
    }

    /// <summary>The machine's wired (Ethernet) connection.</summary>
    public sealed partial class ConnectionProfile
    {
        internal bool Connected = true;

        internal ConnectionProfile() { }

        public bool IsWwanConnectionProfile => false;

        public NetworkAdapter NetworkAdapter { get; } = new NetworkAdapter();

        /// <summary>Null: only a mobile broadband profile has these details.</summary>
        public WwanConnectionProfileDetails WwanConnectionProfileDetails => null;

        public NetworkConnectivityLevel GetNetworkConnectivityLevel() => Connected ? NetworkConnectivityLevel.InternetAccess : NetworkConnectivityLevel.None;

        public IReadOnlyList<string> GetNetworkNames() => Connected ? new[] { "Network" } : new string[0];
    }

    public sealed partial class NetworkAdapter
    {
        internal NetworkAdapter() { }

        /// <summary>6: Ethernet.</summary>
        public uint IanaInterfaceType => 6;
    }

    public sealed partial class WwanConnectionProfileDetails
    {
        internal WwanConnectionProfileDetails() { }

        public WwanDataClass GetCurrentDataClass() => WwanDataClass.None;
    }
}

namespace Windows.Networking.BackgroundTransfer
{
    public enum BackgroundTransferStatus { Idle = 0, Running = 1, PausedByApplication = 2, PausedCostedNetwork = 3, PausedNoNetwork = 4, Completed = 5, Canceled = 6, Error = 7, PausedSystemPolicy = 32 }
}
