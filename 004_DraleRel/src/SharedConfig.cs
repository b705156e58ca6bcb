/*
 * Streaming and refresh settings behind an interface, with a concrete default implementation.
 */
using System;

namespace DraleRel
{
  enum ConfigConnectionType{
    WIFI,
    OTHER,
    /// <summary>
    /// ANY has the same value as OTHER, so the two cannot be told apart at run time, and printing
    /// either may show either name.
    /// </summary>
    ANY = OTHER
  }

  interface ISharedConfig
  {
    ConfigConnectionType StreamingConnection { get; set; }
    TimeSpan ConfigUpdateDelay { get; set; }
    TimeSpan StreamingReplyWait { get; set; }
    TimeSpan StreamingBufferWait { get; set; }
    Boolean EnableStreaming { get; set; }
  }

  /// <summary>The settings in force until the server's /config replaces them: no streaming.</summary>
  internal sealed class SharedConfig : ISharedConfig
  {
    public ConfigConnectionType StreamingConnection { get; set; } = ConfigConnectionType.WIFI;
    public TimeSpan ConfigUpdateDelay { get; set; } = TimeSpan.FromHours(1);
    public TimeSpan StreamingReplyWait { get; set; } = TimeSpan.Zero;
    public TimeSpan StreamingBufferWait { get; set; } = TimeSpan.Zero;
    /// <summary>
    /// This is left at bool's default of false, which keeps streaming off until another value is
    /// set.
    /// </summary>
    public bool EnableStreaming { get; set; }
  }
}
