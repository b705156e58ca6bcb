using TelvoVan.Common.Core;
using TelvoVan.Common.Models;
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation.Metadata;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;

namespace TelvoVan.Common.Core
{
    /// <summary>
    /// Allows opening and displaying URIs, with simple one-click multy open banning mechanism.
    /// </summary>
    internal class ActionManager
    {
        /// <summary>
        /// MinValue lets the first click through at once.
        /// </summary>
        private DateTime _lastClickHandled = DateTime.MinValue;

        /// <summary>
        /// Launches the associated WebURI in supporting browser
        /// </summary>
        /// <param name="webURI">URI to open.</param>
        public async void DisplayWebPage(Uri webURI)
        {
            // Drops clicks within one second of the last accepted one; the timestamp is taken
            // before launching, so a failed launch still starts the lockout. Launch failures are
            // swallowed.
            if (DateTime.Now > _lastClickHandled.AddSeconds(1))
            {
                _lastClickHandled = DateTime.Now;
                try
                {
                    bool success = await Launcher.LaunchUriAsync(webURI);

                }
                catch { }
            }
        }
    }
}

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

namespace TelvoVan.Common.Core
{
    internal static class DisplayManager
    {
        public static TelvoVan.Banners.Models.ScreenInformation GetScreenInformation()
        {
            Windows.Graphics.Display.DisplayInformation displayInformation = Windows.Graphics.Display.DisplayInformation.GetForCurrentView();

            TelvoVan.Banners.Models.ScreenInformation result = new Banners.Models.ScreenInformation();
            try
            {
                // Raw pixel dimensions need UniversalApiContract 3; older systems, or a failure
                // here, estimate them from window bounds times the scale, which gives the window
                // size rather than the screen size.
                if (Windows.Foundation.Metadata.ApiInformation.IsApiContractPresent("Windows.Foundation.UniversalApiContract", 3))
                {
                    result.Width = displayInformation.ScreenWidthInRawPixels;
                    result.Height = displayInformation.ScreenHeightInRawPixels;
                }
                else
                {
                    Windows.Foundation.Rect bounds = Windows.UI.Xaml.Window.Current.Bounds;

                    double scale = Windows.Graphics.Display.DisplayInformation.GetForCurrentView().RawPixelsPerViewPixel;
                    result.Width = scale * bounds.Width;
                    result.Height = scale * bounds.Height;
                }
            }
            catch
            {
                Windows.Foundation.Rect bounds = Windows.UI.Xaml.Window.Current.Bounds;

                double scale = Windows.Graphics.Display.DisplayInformation.GetForCurrentView().RawPixelsPerViewPixel;
                result.Width = scale * bounds.Width;
                result.Height = scale * bounds.Height;
            }

            result.DPI = displayInformation.LogicalDpi;
            result.ResolutionScale = (int)displayInformation.ResolutionScale;

            // The diagonal is nullable when the display does not report it; Diagonal then stays at
            // its default.
            if (displayInformation.DiagonalSizeInInches != null)
            {
                result.Diagonal = (double)displayInformation.DiagonalSizeInInches;
            }

            return result;
        }
    }
}

namespace TelvoVan.Common.Core
{
    internal static class HashGenerator
    {
        /// <summary>
        /// Returns the SHA-1 of the UTF-8 bytes as lowercase hex, 40 characters long.
        /// </summary>
        public static String Generate(String value)
        {
            IBuffer buffer = CryptographicBuffer.ConvertStringToBinary(value,
                BinaryStringEncoding.Utf8);
            HashAlgorithmProvider hashAlgorithmProvider = HashAlgorithmProvider.OpenAlgorithm("SHA1");
            IBuffer buffHash = hashAlgorithmProvider.HashData(buffer);
            string digest = CryptographicBuffer.EncodeToHexString(buffHash);
            return digest;
        }
    }
}

namespace TelvoVan.Common.Core
{
    internal static class ImageLoader
    {
        /// <summary>
        /// Returns image bytes for provided URL
        /// </summary>
        /// <param name="imageUrl">Image URL as a string</param>
        /// <returns>Image bytes as a byte[] or null (if loading or reading fails)</returns>
        public async static Task<byte[]> LoadAdImageAsync(String imageUrl)
        {
            // A new client is created per call and disposed when the call ends.
            using HttpClient httpClient = new HttpClient();
            byte[] imageData;
            try
            {
                imageData = await httpClient.GetByteArrayAsync(imageUrl);
                // An empty body is reported the same as a failure, as null.
                if (imageData == null || imageData.Length == 0)
                {
                    imageData = null;
                }
            }
            catch
            {
                imageData = null;
            }
            return imageData;
        }
    }
}
namespace TelvoVan.Common.Core
{
    /// <summary>
    /// Starts the factory on the thread pool the first time it is awaited; later awaits share the
    /// same task, and a faulted task stays faulted.
    /// </summary>
    internal sealed class AsyncLazy<T>
    {
        public AsyncLazy(Func<T> factory)
        {
            instance = new Lazy<Task<T>>(() => Task.Run(factory));
        }

        public AsyncLazy(Func<Task<T>> factory)
        {
            instance = new Lazy<Task<T>>(() => Task.Run(factory));
        }

        public TaskAwaiter<T> GetAwaiter()
        {
            return instance.Value.GetAwaiter();
        }

        private readonly Lazy<Task<T>> instance;
    }
}
