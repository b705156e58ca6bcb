/*
 * Two enums with matching names and values: the public orientation choice and an internal mode
 * mirroring it.
 */
namespace DraleRel
{
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  public enum DisplayOrientations
  {

    Portrait = 0,
    Landscape = 1,
    AutoRotate = 2
  }

  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  enum OrientationMode
  {

    Portrait = 0,
    Landscape = 1,
    AutoRotate = 2
  }
}
