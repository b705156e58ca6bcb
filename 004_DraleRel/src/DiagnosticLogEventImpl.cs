using Windows.Foundation.Metadata;

namespace DraleRel
{
    /// <summary>
    /// One log line as the environment hands it to Diagnostic listeners.
    /// </summary>
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(18022400u)]
    [Activatable(18022400u)]
    internal sealed class DiagnosticLogEventImpl : IDiagnosticLogEventClass
    {
        public System.Exception Exception { get; set; }
        public string Message { get; set; }
        public LogLevel Level { get; set; }
        public System.Type Type { get; set; }
    }
}
