using System;

namespace DalteNo.TeamServer
{
    /// <summary>
    /// Per-application state; the settable members are shared mutable state across app create and
    /// activity messages.
    /// </summary>
    public interface IRequestApplicationInfo
    {
        string AppName { get; }
        string VirtualPath { get; }
        string PhysicalPath { get; }

        string Group { get; }

        /// <summary>
        /// AppCode and the tag strings come from configuration keys such as
        /// telrario.application.code.
        /// </summary>
        string AppCode { get; }

        string AppTags { get; }

        string LibraryTags { get; }

        string FindingTags { get; }

        string VersionTag { get; }

        string Metadata { get; }

        /// <summary>
        /// Note that this member is used by both app activity and app create to store state -
        /// usage of values in this member may be undefined.
        /// </summary>
        [Obsolete(
            "Note that this member is used by both app activity and app create to store state - usage of values in this member may be undefined.")]
        TeamServerMessages.AppCreate.AppCreationSettings CreationSettings { get; set; }

        /// <summary>
        /// Read-only here; IncrementConfigVersion is the only way this interface offers to change
        /// it.
        /// </summary>
        int ConfigVersion { get; }
        void IncrementConfigVersion();
        DateTime AppActivityLastUpdate { get; set; }
        DateTime AppActivityLastSent { get; set; }
        /// <summary>
        /// Status ShouldBeAnalyzed, value 5, corresponds to the ShouldBeAnalyzed flag below.
        /// </summary>
        SensorsMessages.ApplicationStatus Status { get; set; }

        bool ShouldBeAnalyzed { get; }
        string SessionId { get; set; }
        string SessionMetadata { get; set; }
        string EndorsedSessionId { get; set; }
    }
}
