/*
 * Public entry point that hands out ZentezaAd instances: both GetInstance overloads end in
 * AdFactory2.GetInstance, and its result is wrapped for callers through ZentezaAd.Wrap.
 */
using DraleRel.DB;
using DraleRel.Network;

namespace DraleRel
{
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  [Windows.Foundation.Metadata.MarshalingBehaviorAttribute(Windows.Foundation.Metadata.MarshalingType.Agile)]
  [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
  [Windows.Foundation.Metadata.ActivatableAttribute(18022400)]
  [Windows.Foundation.Metadata.StaticAttribute(typeof(DraleRel.IAdFactoryStatic), 18022400)]
  public sealed partial class AdFactory : global::DraleRel.IAdFactoryClass
  {
    public AdFactory() { }

    public override string ToString() => GetType().FullName;

    /// <summary>
    /// Uses the default configuration; GetInstance2 takes an explicit DraleRelConfig.
    /// </summary>
    [global::Windows.Foundation.Metadata.OverloadAttribute("GetInstance1")]
    public static global::DraleRel.ZentezaAd GetInstance([global::System.Runtime.InteropServices.InAttribute()] string appID) => GetInstance(appID, null);

    /// <summary>
    /// The null-conditional turns a null config into a null init config rather than an exception,
    /// which is what the one-argument overload relies on when it passes null; a non-null config
    /// contributes only its InitConfig.
    /// </summary>
    [global::Windows.Foundation.Metadata.OverloadAttribute("GetInstance2")]
    public static global::DraleRel.ZentezaAd GetInstance([global::System.Runtime.InteropServices.InAttribute()] string appID, [global::System.Runtime.InteropServices.InAttribute()] global::DraleRel.DraleRelConfig config) => global::DraleRel.ZentezaAd.Wrap(AdFactory2.GetInstance(appID, config?.InitConfig));
  }
}
