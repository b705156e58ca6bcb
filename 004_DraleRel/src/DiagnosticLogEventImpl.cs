using Windows.Foundation.Metadata;

namespace DraleRel
{
    /// <summary>
    /// Windows Runtime metadata attributes; the class adds no members of its own.
    /// </summary>
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(18022400u)]
    [Activatable(18022400u)]
    internal sealed class DiagnosticLogEventImpl : IDiagnosticLogEventClass
    {
    }
}
