/*
 * Public, activatable configuration type for the component; it is built with no arguments, and its
 * ToString returns the full type name rather than any field values.
 */
namespace DraleRel
{
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
  [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
  [Windows.Foundation.Metadata.ActivatableAttribute(18022400)]
  public sealed partial class AdConfig : global::DraleRel.IAdConfigClass
  {
    public AdConfig() { }

    public override string ToString() => GetType().FullName;
  }
}
