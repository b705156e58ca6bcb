/*
 * Event data telling a listener whether an ad can be played, built through the Windows Runtime
 * activation factory IAdPlayableEventArgsFactory.
 */
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Core;
using Windows.ApplicationModel.Core;
using Org.Json;
using DraleRel.Util;
using DraleRel.DB.Model;

namespace DraleRel
{
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
  [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
  [Windows.Foundation.Metadata.ActivatableAttribute(typeof(DraleRel.IAdPlayableEventArgsFactory), 18022400)]
  
  public sealed partial class AdPlayableEventArgs : global::DraleRel.IAdPlayableEventArgsClass
  {
    /// <summary>
    /// Sets AdPlayable from the argument; the type carries no other state, and ToString reports
    /// only the type name.
    /// </summary>
    public AdPlayableEventArgs([global::System.Runtime.InteropServices.InAttribute()] bool adPlayable) { AdPlayable = adPlayable; }
    public override string ToString() => GetType().FullName;
  }
}
