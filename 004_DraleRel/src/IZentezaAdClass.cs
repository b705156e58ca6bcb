/*
 * Windows Runtime interface for ZentezaAd's instance member DumpContent, which returns a string
 * produced by the ad's controller.
 */
namespace DraleRel
{
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  [Windows.Foundation.Metadata.ExclusiveToAttribute(typeof(DraleRel.ZentezaAd))]
  [Windows.Foundation.Metadata.GuidAttribute(0x075AE55A, 0x570E, 0x55DC, 0x6D, 0x2C, 0x3A, 0xFE, 0xC4, 0x08, 0x00, 0x34)]
  interface IZentezaAdClass
  {
    string DumpContent();
  }
}
