/*
 * Declares the Windows Runtime surface of AdCoveredEventArgs, the argument type of AdControl's
 * AdCovered event, which carries one FrameworkElement. The class is agile and usable from any
 * threading model. It is built through IAdCoveredEventArgsFactory, and its ExclusiveTo interface
 * lists its single property.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace TelvoVan.Banners.Core
{
    [global::Windows.Foundation.Metadata.ThreadingAttribute(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(typeof(global::TelvoVan.Banners.Core.IAdCoveredEventArgsFactory), 167903238)]
    public sealed partial class AdCoveredEventArgs : global::TelvoVan.Banners.Core.IAdCoveredEventArgsClass, global::Windows.Foundation.IStringable
    {
        /// <summary>
        /// Get-only, so the element is fixed once the object is constructed.
        /// </summary>
        public global::Windows.UI.Xaml.FrameworkElement CulpritElement { get; }
    }
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::TelvoVan.Banners.Core.AdCoveredEventArgs))]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    internal interface IAdCoveredEventArgsClass
    {
        global::Windows.UI.Xaml.FrameworkElement CulpritElement { get; }
    }
    [global::Windows.Foundation.Metadata.GuidAttribute(4035715505, 13612, 23223, 125, 166, 213, 54, 184, 91, 178, 38)]
    [global::Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(global::TelvoVan.Banners.Core.AdCoveredEventArgs))]
    [global::Windows.Foundation.Metadata.VersionAttribute(167903238)]
    internal interface IAdCoveredEventArgsFactory
    {
        /// <summary>
        /// This is the activation factory named in ActivatableAttribute, so Windows Runtime callers
        /// construct the arguments through this method.
        /// </summary>
        global::TelvoVan.Banners.Core.AdCoveredEventArgs CreateAdCoveredEventArgs(global::Windows.UI.Xaml.FrameworkElement culpritElement);
    }
}
