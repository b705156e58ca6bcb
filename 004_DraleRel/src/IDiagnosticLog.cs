/*
 * Logger with one method per level, each taking any number of values to record.
 */
using System;

namespace DraleRel
{
  interface IDiagnosticLog
  {
    void Trace(params Object[] values);
    void Info(params Object[] values);
    void Warn(params Object[] values);
    void Error(params Object[] values);
    void Fatal(params Object[] values);
    void Debug(params Object[] values);
  }
}
