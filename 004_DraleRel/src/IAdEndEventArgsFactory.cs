/*
 * Windows Runtime activation interface, bound to AdEndEventArgs only, whose single method mirrors
 * that class's constructor: an ad id and whether the call-to-action was clicked.
 */
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace DraleRel
{
  [Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(DraleRel.AdEndEventArgs))]
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  [Windows.Foundation.Metadata.GuidAttribute(0xE72620DB, 0xF7C4, 0x5807, 0x47, 0x84, 0x3C, 0x7A, 0xB9, 0xFE, 0x8D, 0xAB)]
  internal interface IAdEndEventArgsFactory
  {
    global::DraleRel.AdEndEventArgs CreateAdEndEventArgs([global::System.Runtime.InteropServices.InAttribute()] string id, [global::System.Runtime.InteropServices.InAttribute()] bool callToActionClicked);
  }
}
