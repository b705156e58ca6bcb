/*
 * Public ad handle whose DumpContent forwards straight to its controller and returns that string
 * unchanged; ToString gives only the type name.
 */
using Org.Json;
using DraleRel.DB;
using DraleRel.Network;

namespace DraleRel
{
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
  [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
  public sealed partial class ZentezaAd : global::DraleRel.IZentezaAdClass
  {
    public string DumpContent() => controller.DumpContent();

    public override string ToString() => GetType().FullName;
  }
}
