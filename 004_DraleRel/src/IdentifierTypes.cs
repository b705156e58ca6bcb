/*
 * Gender values in two identical enums: a public one and an internal counterpart.
 */
using DraleRel.DB.Model;

namespace DraleRel
{
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  public enum Gender {

    Female = 0,
    Male = 1,
    Unknown = 2
  };

  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  enum UserGender {

    Female = 0,
    Male = 1,
    Unknown = 2
  };
}
