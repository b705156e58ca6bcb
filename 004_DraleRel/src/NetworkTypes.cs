/*
 * Enums describing network requests and results: the HTTP method, request progress, expected
 * content type and outcome, each serialized by data contract as its numeric string.
 */
namespace DraleRel
{
  /// <summary>
  /// Members of every enum here start at 1, so an uninitialized field holding 0 matches no named
  /// member.
  /// </summary>
  [System.Runtime.Serialization.DataContractAttribute()]
  enum NetworkRequestMethod
  {
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "1")]
    GET = 1,
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "2")]
    POST = 2,
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "3")]
    POSTJSON = 3
  }

  [System.Runtime.Serialization.DataContractAttribute()]
  enum NetworkRequestState
  {
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "1")]
    NEW = 1,
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "2")]
    SENT = 2,
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "3")]
    DONE = 3
  }

  [System.Runtime.Serialization.DataContractAttribute()]
  enum NetworkResultContentType
  {
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "1")]
    ANY = 1,
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "2")]
    JSON = 2
  }

  [System.Runtime.Serialization.DataContractAttribute()]
  enum NetworkResultStatus
  {
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "1")]
    DONE = 1,
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "2")]
    ERROR = 2,
    [System.Runtime.Serialization.EnumMemberAttribute(Value = "3")]
    FAILED = 3
  }
}
