using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using System;

namespace DalteNo.TeamServer
{
    /// <summary>
    /// Per-application state for server requests. Many members are settable, so this is shared,
    /// mutable state.
    /// </summary>
    public interface IRequestApplicationInfo
    {
        /// <summary>
        /// Identity fields for the application.
        /// </summary>
        string AppName { get; }
        string VirtualPath { get; }
        string PhysicalPath { get; }
        string Group { get; }
        string AppCode { get; }
        string AppTags { get; }
        string LibraryTags { get; }
        string FindingTags { get; }
        string VersionTag { get; }
        /// <summary>
        /// Free-form metadata sent with the app.
        /// </summary>
        string Metadata { get; }

        /// <summary>
        /// Settings for the agent.  The data is only
        /// available on the app create request.
        /// 
        /// This property is also used in app activity code, mutating the app creation settings object.
        /// </summary>
        [Obsolete("Note that this member is used by both app activity and app create to store state - usage of values in this member may be undefined.")]
        AppCreationSettings CreationSettings { get; set; }
        /// <summary>
        /// Versions the app configuration; it only moves forward through IncrementConfigVersion.
        /// </summary>
        int ConfigVersion { get; }
        /// <summary>
        /// The counter is changed only here, never through a setter.
        /// </summary>
        void IncrementConfigVersion();

        /// <summary>
        /// The two timestamps together let a caller tell whether activity has changed since it was
        /// last sent.
        /// </summary>
        DateTime AppActivityLastUpdate { get; set; }
        DateTime AppActivityLastSent { get; set; }
        /// <summary>
        /// Mutable lifecycle state, using the ApplicationStatus values.
        /// </summary>
        ApplicationStatus Status { get; set; }
        bool ShouldBeAnalyzed { get; }
        /// <summary>
        /// The session fields are settable, so they can be replaced after the app is created.
        /// </summary>
        string SessionId { get; set; }
        string SessionMetadata { get; set; }
        string EndorsedSessionId { get; set; }
    }
}
