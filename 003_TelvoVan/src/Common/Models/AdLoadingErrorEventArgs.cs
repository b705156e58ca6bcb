using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace TelvoVan.Common.Models
{
    /// <summary>
    /// Activation goes through the factory interface, so the constructor signature must match
    /// IAdLoadingErrorEventArgsFactory exactly.
    /// </summary>
    [Activatable(typeof(IAdLoadingErrorEventArgsFactory), 0xA020006)]
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(0xA020006)]
    public sealed partial class AdLoadingErrorEventArgs : IAdLoadingErrorEventArgsClass, global::Windows.Foundation.IStringable
    {
        /// <summary>
        /// The failure; the HResult of the Windows Runtime signature is an exception in .NET.
        /// </summary>
        public global::System.Exception Error { get; }

        string global::Windows.Foundation.IStringable.ToString() => GetType().FullName;
    }

    [Windows.Foundation.Metadata.Guid(0x5E4DE0CD, 0xD6D5, 0x5E38, 0x73, 0x7F, 0x7E, 0xE7, 0xE0, 0xCB, 0x08, 0x24)]
    [Version(0xA020006)]
    [ExclusiveTo(typeof(AdLoadingErrorEventArgs))]
    internal interface IAdLoadingErrorEventArgsFactory
    {
        /// <summary>
        /// Must stay in step with the public constructor, which it backs.
        /// </summary>
        AdLoadingErrorEventArgs CreateAdLoadingErrorEventArgs([In] global::System.Exception error);
    }

    [ExclusiveTo(typeof(AdLoadingErrorEventArgs))]
    [Version(0xA020006)]
    internal interface IAdLoadingErrorEventArgsClass
    {
        global::System.Exception Error { get; }
    }
}
