/*
 * Static-member interface for AdFactory, declaring its two GetInstance overloads; the Overload
 * attribute names GetInstance1 and GetInstance2 give each overload the distinct metadata name that
 * Windows Runtime requires.
 */
using Windows.Foundation;
using System;
using System.Runtime.InteropServices;
using Windows.Foundation.Metadata;

namespace DraleRel
{
  [Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(DraleRel.AdFactory))]
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  [Windows.Foundation.Metadata.GuidAttribute(0x881FA4E3, 0x15D1, 0x54F2, 0x6F, 0xCD, 0x5E, 0xEE, 0xBF, 0x79, 0xD3, 0x08)]
  interface IAdFactoryStatic
  {
    [Windows.Foundation.Metadata.OverloadAttribute("GetInstance1")]
    DraleRel.ZentezaAd GetInstance([In] String appID);

    [Windows.Foundation.Metadata.OverloadAttribute("GetInstance2")]
    DraleRel.ZentezaAd GetInstance([In] String appID, [In] DraleRel.DraleRelConfig config);
  };
}
