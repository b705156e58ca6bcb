/*
 * Plain bag of device, OS, locale, connection and campaign details plus installation and control
 * identifiers, all strings except ProcessorArchitecture;
 * ControlSettingsProvider.GetInstallationInfo returns one of these.
 */
using System;

namespace TelvoVan.Common.Models
{
    /// <summary>
    /// Contains TelvoVan installation information.
    /// </summary>
    internal class InstallationInfo
    {
        public String VersionInfo { get; set; }
        public String DeviceFamilyName { get; set; }
        /// <summary>
        /// A string here, whereas ControlSettings stores the installation id as a Guid.
        /// </summary>
        public String InstallationId { get; set; }
        public String ControlVersion { get; set; }
        public String DeviceManufacturer { get; set; }
        public String DeviceName { get; set; }
        public String SystemSku { get; set; }
        public String DeviceFirmwareVersion { get; set; }
        public String DeviceHardwareVersion { get; set; }
        public String OSPlatform { get; set; }
        public String OSVersion { get; set; }
        public String DevPlatform { get; set; }
        public String DeviceId { get; set; }
        public String ViewMode { get; set; }
        public String Region { get; set; }
        public String PreferredLanguage { get; set; }
        public String ConnectionType { get; set; }
        public UInt16 ProcessorArchitecture { get; set; }
        public String CampaignId { get; set; }
    }
}
