/*
 * Event data describing the end of an ad, exposed as a Windows Runtime class that the
 * IAdEndEventArgsFactory interface can construct.
 */
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Core;
using DraleRel.DB.Model;

namespace DraleRel
{
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
  [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
  [Windows.Foundation.Metadata.ActivatableAttribute(typeof(DraleRel.IAdEndEventArgsFactory), 18022400)]
  public sealed partial class AdEndEventArgs : global::DraleRel.IAdEndEventArgsClass
  {
    /// <summary>
    /// Copies both arguments straight into the Id and CallToActionClicked properties with no
    /// checks, so a null id is kept as null.
    /// </summary>
    public AdEndEventArgs([global::System.Runtime.InteropServices.InAttribute()] string id, [global::System.Runtime.InteropServices.InAttribute()] bool callToActionClicked) { Id = id; CallToActionClicked = callToActionClicked; }

    public override string ToString() => GetType().FullName;
  }
}
