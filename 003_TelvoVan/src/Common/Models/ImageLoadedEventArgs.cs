/*
 * Defines the event data carrying the raw bytes of a loaded image, exposed to the Windows Runtime
 * as an activatable, agile class. The runtime creates instances through
 * IImageLoadedEventArgsFactory. Consumers read the bytes through ImageData, which has no setter.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace TelvoVan.Common.Models
{
    [Activatable(typeof(IImageLoadedEventArgsFactory), 0xA020006)]
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(0xA020006)]
    public sealed partial class ImageLoadedEventArgs : IImageLoadedEventArgsClass, global::Windows.Foundation.IStringable
    {
        public byte[] ImageData { get; }

        string global::Windows.Foundation.IStringable.ToString() => GetType().FullName;
    }

    [Windows.Foundation.Metadata.Guid(0xF8D20733, 0x03DA, 0x51F3, 0x40, 0x40, 0xA1, 0x90, 0x9C, 0x69, 0xFB, 0x90)]
    [Version(0xA020006)]
    [ExclusiveTo(typeof(ImageLoadedEventArgs))]
    internal interface IImageLoadedEventArgsFactory
    {
        /// <summary>
        /// [ReadOnlyArray] marks imageData as an input-only array across the Windows Runtime
        /// boundary.
        /// </summary>
        ImageLoadedEventArgs CreateImageLoadedEventArgs([In] [ReadOnlyArray] byte[] imageData);
    }

    [ExclusiveTo(typeof(ImageLoadedEventArgs))]
    [Version(0xA020006)]
    internal interface IImageLoadedEventArgsClass
    {
        /// <summary>
        /// ExclusiveTo limits this interface to ImageLoadedEventArgs.
        /// </summary>
        byte[] ImageData { get; }
    }
}
