/*
 * Defines three event argument types that Windows Runtime callers can create through the factory
 * interface named in each Activatable attribute. Each constructor takes one value and assigns it,
 * without checks, to a property, so a null argument is accepted and stored as given.
 */
namespace TelvoVan.Common.Models
{
    [global::Windows.Foundation.Metadata.Version(167903238u)]
    [global::Windows.Foundation.Metadata.Activatable(typeof(global::TelvoVan.Common.Models.IImageLoadedEventArgsFactory), 167903238u)]
    public sealed partial class ImageLoadedEventArgs
        : global::TelvoVan.Common.Models.IImageLoadedEventArgsClass
    {
        /// <summary>
        /// ReadOnlyArray marks imageData to Windows Runtime callers as an input the constructor
        /// only reads.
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
        /// The message string is assigned as received, including null or empty.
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
        /// The exception is stored for handlers to inspect, not thrown.
        /// </summary>
        public AdLoadingErrorEventArgs([global::System.Runtime.InteropServices.In] global::System.Exception error)
        {
            Error = error;
        }
    }
}
