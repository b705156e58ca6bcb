/*
 * Three reporting stages, with Idle as the zero default.
 */
using Windows.Foundation.Metadata;

namespace TelvoVan.Common.Models
{
    [Version(0xA020006)]
    internal enum ReportingState
    {
        Idle = 0,
        Reporting = 1,
        Finished = 2,
    }
}
