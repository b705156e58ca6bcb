/*
 * Flag values for comparisons; GreaterEq and LessEq each combine Equal with one direction.
 */
namespace DraleRel
{
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  enum CompareResult
  {
    Greater = 1,
    Less = 2,
    Equal = 4,
    GreaterEq = Greater | Equal,
    LessEq = Less | Equal
  }
}
