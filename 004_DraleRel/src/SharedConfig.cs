using System;

namespace DraleRel
{
  enum ConfigConnectionType{
    WIFI,
    OTHER,
    ANY = OTHER
  }

  /// <summary>
  /// Timing and streaming settings shared across the SDK. StreamingConnection limits streaming to
  /// the given connection type.
  /// </summary>
  interface ISharedConfig
  {
    ConfigConnectionType StreamingConnection { get; set; }
    TimeSpan ConfigUpdateDelay { get; set; }
    TimeSpan StreamingReplyWait { get; set; }
    TimeSpan StreamingBufferWait { get; set; }
    Boolean EnableStreaming { get; set; }
  }
}
