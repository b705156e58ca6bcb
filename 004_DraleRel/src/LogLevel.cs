/*
 * Log severities ordered by value, from Trace at 0 to Fatal at 5.
 */
using DraleRel.DB;
using Windows.Storage;

namespace DraleRel
{
  [Windows.Foundation.Metadata.VersionAttribute(18022400)]
  enum LogLevel
  {
    Trace = 0,
    Debug = 1,
    Info = 2,
    Warn = 3,
    Error = 4,
    Fatal = 5
  };
}
