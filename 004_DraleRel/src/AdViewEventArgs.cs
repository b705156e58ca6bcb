/*
 * Event data reporting how an ad view went: whether it completed, how long was watched, the
 * video's length and the ad id.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Core;

using DraleRel.Util;
using DraleRel.DB.Model;

namespace DraleRel
{
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
  [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
  [Windows.Foundation.Metadata.ActivatableAttribute(typeof(DraleRel.IAdViewEventArgsFactory), 18022400)]
  public sealed partial class AdViewEventArgs : global::DraleRel.IAdViewEventArgsClass
  {
    /// <summary>
    /// The watchedMillis and videoDurationMillis arguments are TimeSpan values stored unchanged as
    /// WatchedDuration and VideoDuration, so a view of 7.5 seconds arrives and is kept as
    /// TimeSpan.FromSeconds(7.5).
    /// </summary>
    public AdViewEventArgs([global::System.Runtime.InteropServices.InAttribute()] bool isCompletedView, [global::System.Runtime.InteropServices.InAttribute()] global::System.TimeSpan watchedMillis, [global::System.Runtime.InteropServices.InAttribute()] global::System.TimeSpan videoDurationMillis, [global::System.Runtime.InteropServices.InAttribute()] string id) { IsCompletedView = isCompletedView; WatchedDuration = watchedMillis; VideoDuration = videoDurationMillis; Id = id; }
    public override string ToString() => GetType().FullName;
  }
}
