/*
 * Minimal event data that carries only an ad identifier; IAdEventArgsFactory describes how the
 * platform activates it.
 */
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Core;
using DraleRel.JavascriptBridge;
using DraleRel.DB.Model;
using DraleRel.DB;

namespace DraleRel
{
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
  [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
  [Windows.Foundation.Metadata.ActivatableAttribute(typeof(DraleRel.IAdEventArgsFactory), 18022400)]
  public sealed partial class AdEventArgs : global::DraleRel.IAdEventArgsClass
  {
    /// <summary>
    /// Stores the id as given; nothing is validated, so null or empty ids pass through to handlers.
    /// </summary>
    public AdEventArgs([global::System.Runtime.InteropServices.InAttribute()] string id) { Id = id; }
    public override string ToString() => GetType().FullName;
  }
}
