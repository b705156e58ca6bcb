/*
 * Defines the event data raised when no ad is available. It carries a single message string and is
 * exposed to the Windows Runtime as an activatable, agile class built through
 * INoAdEventArgsFactory.
 */
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace TelvoVan.Common.Models
{
    [Activatable(typeof(INoAdEventArgsFactory), 0xA020006)]
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(0xA020006)]
    public sealed partial class NoAdEventArgs : INoAdEventArgsClass, global::Windows.Foundation.IStringable
    {
        public string Message { get; }

        /// <summary>
        /// Returns only the type name, not Message.
        /// </summary>
        string global::Windows.Foundation.IStringable.ToString() => GetType().FullName;
    }

    [Windows.Foundation.Metadata.Guid(0x688F770F, 0xE1B4, 0x564A, 0x6C, 0x3C, 0x45, 0x46, 0x84, 0x98, 0x2B, 0x9D)]
    [Version(0xA020006)]
    [ExclusiveTo(typeof(NoAdEventArgs))]
    internal interface INoAdEventArgsFactory
    {
        /// <summary>
        /// This signature takes the message that the Message property exposes.
        /// </summary>
        NoAdEventArgs CreateNoAdEventArgs([In] string message);
    }

    [ExclusiveTo(typeof(NoAdEventArgs))]
    [Version(0xA020006)]
    internal interface INoAdEventArgsClass
    {
        string Message { get; }
    }
}
