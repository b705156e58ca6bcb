/*
 * Activation interface exclusive to AdPlayableEventArgs, creating it from the one playable flag
 * exactly as the class constructor does.
 */
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace DraleRel
{
  [Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(DraleRel.AdPlayableEventArgs))]
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  [Windows.Foundation.Metadata.GuidAttribute(0xD5B03E45, 0x8C44, 0x598B, 0x45, 0x1F, 0x1A, 0x2D, 0x0C, 0x87, 0x7A, 0xCD)]
  internal interface IAdPlayableEventArgsFactory
  {
    global::DraleRel.AdPlayableEventArgs CreateAdPlayableEventArgs([global::System.Runtime.InteropServices.InAttribute()] bool adPlayable);
  }
}
