namespace DalteNo.TeamServer
{
    using SensorMessages = DalteNo.SensorsMessages;
    using TeamServerMessages = DalteNo.TeamServerMessages;
    using System;

    /// <summary>
    /// Basic interface for an application.  Includes important information
    /// for running in the activity and app create tasks.
    /// 
    /// This interface is meant to be implemented on the server.
    /// </summary>
    public interface IRequestApplicationInfo
    {
        /// <summary>
        /// Implementers only need to return these values. The setters below are for state that the
        /// activity and app-create tasks change.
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
        string Metadata { get; }

        /// <summary>
        /// The Obsolete marker makes the compiler warn on every use. The message records that this
        /// member is shared by app activity and app create.
        /// </summary>
        [Obsolete("Note that this member is used by both app activity and app create to store state - usage of values in this member may be undefined.")]
        TeamServerMessages.AppCreationSettings CreationSettings { get; set; }

        /// <summary>
        /// Incremented through the method rather than a setter, so callers can only move the
        /// version forward by calling IncrementConfigVersion.
        /// </summary>
        int ConfigVersion { get; }
        void IncrementConfigVersion();

        /// <summary>
        /// The last-update and last-sent times are kept apart, so a change can be detected as newer
        /// than what was last reported.
        /// </summary>
        DateTime AppActivityLastUpdate { get; set; }
        DateTime AppActivityLastSent { get; set; }
        SensorMessages.ApplicationStatus Status { get; set; }

        /// <summary>
        /// should being to run both activity and app create tasks.
        /// When true this application needs to be analzyed
        /// </summary>
        bool ShouldBeAnalyzed { get; }

        /// <summary>
        /// The session id for this application.  
        /// Can be null to indicate the server had no value for this when the client last checked.
        /// </summary>
        string SessionId { get; set; }

        /// <summary>
        /// The metadata for this application.
        /// Can be null to indicate the server had no value for this when the client last checked.
        /// </summary>
        string SessionMetadata { get; set; }

        /// <summary>
        /// The endorsed session id for this application.
        /// Can be null to indicate the server had no value for this when the client last checked.
        /// </summary>
        string EndorsedSessionId { get; set; }
    }
}
