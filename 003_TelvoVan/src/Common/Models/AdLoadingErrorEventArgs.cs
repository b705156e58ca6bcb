/*
 * Defines the event data for a failed ad load, exposed to the Windows Runtime as an activatable,
 * agile class. The runtime builds it through IAdLoadingErrorEventArgsFactory with an HResult. The
 * class turns that HResult into an Exception and exposes it through the Error property.
 */
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace TelvoVan.Common.Models
{
    [Activatable(typeof(IAdLoadingErrorEventArgsFactory), 0xA020006)]
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(0xA020006)]
    public sealed partial class AdLoadingErrorEventArgs : IAdLoadingErrorEventArgsClass, global::Windows.Foundation.IStringable
    {
        /// <summary>
        /// Casts the HResult to an Exception and hands it to the overload that takes an Exception.
        /// </summary>
        public AdLoadingErrorEventArgs([In] global::Windows.Foundation.HResult error) : this((global::System.Exception)error)
        {
        }

        public global::System.Exception Error { get; }

        /// <summary>
        /// The string form gives only the type's full name, never the error details.
        /// </summary>
        string global::Windows.Foundation.IStringable.ToString() => GetType().FullName;
    }

    [Windows.Foundation.Metadata.Guid(0x5E4DE0CD, 0xD6D5, 0x5E38, 0x73, 0x7F, 0x7E, 0xE7, 0xE0, 0xCB, 0x08, 0x24)]
    [Version(0xA020006)]
    [ExclusiveTo(typeof(AdLoadingErrorEventArgs))]
    internal interface IAdLoadingErrorEventArgsFactory
    {
        AdLoadingErrorEventArgs CreateAdLoadingErrorEventArgs([In] global::Windows.Foundation.HResult error);
    }

    [ExclusiveTo(typeof(AdLoadingErrorEventArgs))]
    [Version(0xA020006)]
    internal interface IAdLoadingErrorEventArgsClass
    {
        global::System.Exception Error { get; }
    }
}
