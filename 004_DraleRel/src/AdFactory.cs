using DraleRel.DB;
using DraleRel.Network;

namespace DraleRel
{
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
  [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
  [Windows.Foundation.Metadata.ActivatableAttribute(18022400)]
  [Windows.Foundation.Metadata.StaticAttribute(typeof(DraleRel.IAdFactoryStatic), 18022400)]
  public sealed class AdFactory : global::DraleRel.IAdFactoryClass
  {
    public extern AdFactory();

    public override extern string ToString();

    /// <summary>
    /// Uses the default configuration; GetInstance2 takes an explicit DraleRelConfig.
    /// </summary>
    [global::Windows.Foundation.Metadata.OverloadAttribute("GetInstance1")]
    public static extern global::DraleRel.ZentezaAd GetInstance([global::System.Runtime.InteropServices.InAttribute()] string appID);

    [global::Windows.Foundation.Metadata.OverloadAttribute("GetInstance2")]
    public static extern global::DraleRel.ZentezaAd GetInstance([global::System.Runtime.InteropServices.InAttribute()] string appID, [global::System.Runtime.InteropServices.InAttribute()] global::DraleRel.DraleRelConfig config);
  }
}
