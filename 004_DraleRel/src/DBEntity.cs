/*
 * Contract for stored records: values for a named index, plus a primary key.
 */
namespace DraleRel
{
  interface DBEntity
  {
    object[] GetIndex(string name);
    object GetPrimaryKey();
  }
}
