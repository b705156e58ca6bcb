using TelvoVan.Common.Models;
using System;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace TelvoVan.Common.Models
{
    [global::Windows.Foundation.Metadata.Version(167903238u)]
    [global::Windows.Foundation.Metadata.Activatable(typeof(global::TelvoVan.Common.Models.IImageLoadedEventArgsFactory), 167903238u)]
    public sealed partial class ImageLoadedEventArgs
        : global::TelvoVan.Common.Models.IImageLoadedEventArgsClass
    {
        /// <summary>
        /// Runtime-activatable event args holding the raw bytes of a loaded ad image.
        /// </summary>
        public ImageLoadedEventArgs([global::System.Runtime.InteropServices.In] [global::System.Runtime.InteropServices.WindowsRuntime.ReadOnlyArray] global::System.Byte[] imageData)
        {
            ImageData = imageData;
        }
    }
}

namespace TelvoVan.Common.Models
{
    [global::Windows.Foundation.Metadata.Version(167903238u)]
    [global::Windows.Foundation.Metadata.Activatable(typeof(global::TelvoVan.Common.Models.INoAdEventArgsFactory), 167903238u)]
    public sealed partial class NoAdEventArgs
        : global::TelvoVan.Common.Models.INoAdEventArgsClass
    {
        /// <summary>
        /// Runtime-activatable event args carrying the message sent when no ad is available.
        /// </summary>
        public NoAdEventArgs([global::System.Runtime.InteropServices.In] global::System.String message)
        {
            Message = message;
        }
    }
}

namespace TelvoVan.Common.Models
{
    [global::Windows.Foundation.Metadata.Version(167903238u)]
    [global::Windows.Foundation.Metadata.Activatable(typeof(global::TelvoVan.Common.Models.IAdLoadingErrorEventArgsFactory), 167903238u)]
    public sealed partial class AdLoadingErrorEventArgs
        : global::TelvoVan.Common.Models.IAdLoadingErrorEventArgsClass
    {
        /// <summary>
        /// Runtime-activatable event args carrying the exception raised while loading an ad.
        /// </summary>
        public AdLoadingErrorEventArgs([global::System.Runtime.InteropServices.In] global::System.Exception error)
        {
            Error = error;
        }
    }
}

namespace TelvoVan.Common.Models
{
    /// <summary>
    /// Contains TelvoVan installation information.
    /// </summary>
    internal class InstallationInfo
    {
        public String VersionInfo { get; set; }
        public String DeviceFamilyName { get; set; }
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
        /// <summary>
        /// Holds a numeric processor architecture code, unlike the other fields, which are all
        /// strings.
        /// </summary>
        public UInt16 ProcessorArchicture { get; set; }
        public String CampaignId { get; set; }
    }
}

namespace TelvoVan.Common.Models
{
    /// <summary>
    /// Contains control settings.
    /// </summary>
    internal class ControlSettings
    {
        /// <summary>
        /// Guid form of the installation identity; InstallationInfo carries it as a string.
        /// </summary>
        public Guid InstallationId { get; set; }
        public bool IsInstallationReported { get; set; }
        public String ControlVersion { get; set; }
    }
}
