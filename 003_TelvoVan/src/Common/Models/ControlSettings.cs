/*
 * Plain data holder for a Guid installation id, a flag for whether that installation was reported,
 * and a control version.
 */
using System;

namespace TelvoVan.Common.Models
{
    /// <summary>
    /// Contains control settings.
    /// </summary>
    internal class ControlSettings
    {
        public Guid InstallationId { get; set; }
        public bool IsInstallationReported { get; set; }
        public String ControlVersion { get; set; }
    }
}
