using TelvoVan.Common.Models;

namespace TelvoVan.Common.Core
{
    /// <summary>
    /// Static object keeping the information about TelvoVan installation state.
    /// </summary>
    internal static class InstallationState
    {
        /// <summary>
        /// Contains the current state of TelvoVan installation.
        /// </summary>
        public static ReportingState State { get; set; }
    }
}
