/*
 * Lifecycle states an ad bundle can take, serialized by data contract as the numeric strings "1"
 * to "5" rather than by name.
 */
using DraleRel.DB.Model;

namespace DraleRel
{
  [System.Runtime.Serialization.DataContractAttribute()]
  enum AdBundleState
  {
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "1")]
    NEW = 1,
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "2")]
    LOAD = 2,
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "3")]
    READY = 3,
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "4")]
    SEEN = 4,
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "5")]
    BAD = 5
  }
}
