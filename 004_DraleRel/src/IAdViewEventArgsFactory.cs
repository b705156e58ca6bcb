/*
 * Activation interface exclusive to AdViewEventArgs; its creation method takes the constructor's
 * four arguments in the same order (completion flag, watched and total durations as TimeSpan, then
 * the ad id), so the two must change together.
 */
using Windows.Foundation;
using System;
using Windows.Foundation.Metadata;

namespace DraleRel
{
  [Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(DraleRel.AdViewEventArgs))]
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  [Windows.Foundation.Metadata.GuidAttribute(0xBF998E47, 0x4539, 0x52D2, 0x5C, 0xEA, 0x98, 0x59, 0x38, 0xEA, 0x3F, 0x19)]
  internal interface IAdViewEventArgsFactory
  {
    global::DraleRel.AdViewEventArgs CreateAdViewEventArgs([global::System.Runtime.InteropServices.InAttribute()] bool isCompletedView, [global::System.Runtime.InteropServices.InAttribute()] global::System.TimeSpan watchedMillis, [global::System.Runtime.InteropServices.InAttribute()] global::System.TimeSpan videoDurationMillis, [global::System.Runtime.InteropServices.InAttribute()] string id);
  }
}
