/*
 * Public configuration object callers may pass to AdFactory.GetInstance; the factory reads only
 * its InitConfig member, and the constructor takes no arguments.
 */
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.UI.Core;

using DraleRel.Util;

namespace DraleRel
{
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
  [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
  [Windows.Foundation.Metadata.ActivatableAttribute(18022400)]
  public sealed partial class DraleRelConfig : global::DraleRel.IDraleRelConfigClass
  {
    public DraleRelConfig() { }

    public override string ToString() => GetType().FullName;
  }
}
