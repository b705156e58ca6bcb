/*
 * Activation interface used only for AdEventArgs; its creation method takes the same single id
 * string as that class's constructor.
 */
using Windows.Foundation;
using System;
using System.Runtime.InteropServices;
using Windows.Foundation.Metadata;

namespace DraleRel
{
  [Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(DraleRel.AdEventArgs))]
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  [Windows.Foundation.Metadata.GuidAttribute(0xD41A7381, 0x6EF6, 0x5EF8, 0x76, 0xF2, 0x2F, 0x49, 0x9C, 0xDC, 0xBC, 0xAF)]
  internal interface IAdEventArgsFactory
  {
    DraleRel.AdEventArgs CreateAdEventArgs([In] String id);
  }
}
