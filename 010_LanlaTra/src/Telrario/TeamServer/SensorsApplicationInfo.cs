/*
 * Holds one application's identity and tag metadata, fixed at construction or through init,
 * alongside activity timestamps, a status, a connection flag and session identifiers that stay
 * settable for the object's lifetime. The constructor fills the twelve identity and session
 * values. Everything else starts at its type default until assigned. Being a record, it gets value
 * equality over every backing field, so changing a settable property also changes Equals and
 * GetHashCode.
 */
using DalteNo;
using System;
using DalteNo.SensorsMessages;

namespace Telrario.TeamServer
{
    /// <summary>
    /// Stores basic information about application for functional sensors implementation
    ///
    /// Fields for App metadata, Session Id, Session Metadata
    /// </summary>

    public record SensorsApplicationInfo
    {
        // private fields

        private readonly string AppNameField, VirtualPathField, PhysicalPathField, GroupField, AppCodeField;
        private readonly string AppTagsField, LibraryTagsField, AssessTagsField, VersionTagField;
        private readonly string MetadataField;

        /// <summary>
        /// Both timestamps start as DateTime.MinValue because the constructor never sets them, and
        /// ToString prints that value until a caller assigns one.
        /// </summary>
        private DateTime AppActivityLastUpdateField;
        private DateTime AppActivityLastSentField;

        /// <summary>
        /// Starts at the enum's zero value. ShouldBeAnalyzed reads it on every access rather than
        /// keeping its own copy.
        /// </summary>
        private ApplicationStatus StatusField;
        private bool IsConnectedField;

        // defined Session info fields

        private string SessionIdField;
        private string SessionMetadataField;
        /// <summary>
        /// Not a constructor parameter and not returned by Deconstruct, so it stays null until set
        /// through its property.
        /// </summary>
        private string EndorsedSessionIdField;

        // Constructor matches the required signature to create a SensorsApplicationInfo object.
        public SensorsApplicationInfo(
            string AppName, string VirtualPath, string PhysicalPath, string Group, string AppCode,
            string AppTags, string LibraryTags, string AssessTags, string VersionTag, string Metadata,
            string SessionId, string SessionMetadata)
        {

            // The readonly fields can be written only here or through the init accessors,
            // including in a with expression.
            AppNameField = AppName;
            VirtualPathField = VirtualPath;
            PhysicalPathField = PhysicalPath;
            GroupField = Group;
            AppCodeField = AppCode;
            AppTagsField = AppTags;
            LibraryTagsField = LibraryTags;
            AssessTagsField = AssessTags;
            VersionTagField = VersionTag;
            MetadataField = Metadata;
            SessionIdField = SessionId;
            SessionMetadataField = SessionMetadata;

        }

        // public methods

        public override string ToString()
        {

            // Replaces the record's generated ToString. Null strings concatenate as empty text, so
            // a missing value shows as nothing after its equals sign instead of throwing.
            var returnString = "SensorsApplicationInfo { " +
            "AppName = " + AppName +
            ", VirtualPath = " + VirtualPath +
            ", PhysicalPath = " + PhysicalPath +
            ", Group = " + Group +
            ", AppCode = " + AppCode +
            ", AppTags = " + AppTags +
            ", LibraryTags = " + LibraryTags +
            ", AssessTags = " + AssessTags +
            ", VersionTag = " + VersionTag +
            ", Metadata = " + Metadata +
            ", AppActivityLastUpdate = " + AppActivityLastUpdate.ToString() +
            ", AppActivityLastSent = " + AppActivityLastSent.ToString() +
            ", IsConnected = " + IsConnected +
            ", Status = " + Status.ToString() +
            ", ShouldBeAnalyzed = " + ShouldBeAnalyzed +
            ", SessionId = " + SessionId +
            ", SessionMetadata = " + SessionMetadata +
            ", EndorsedSessionId = " + EndorsedSessionId +
                " }";

            return returnString;
        }

        /// <summary>
        /// Yields exactly the twelve constructor values in constructor order, so positional
        /// deconstruction needs twelve targets. Timestamps, status, the connection flag and
        /// EndorsedSessionId are left out.
        /// </summary>
        public void Deconstruct(
            out string AppName, out string VirtualPath, out string PhysicalPath, out string Group, out string AppCode,
            out string AppTags, out string LibraryTags, out string AssessTags, out string VersionTag, out string Metadata,
            out string SessionId, out string SessionMetadata)
        {

            AppName = this.AppName;
            VirtualPath = this.VirtualPath;
            PhysicalPath = this.PhysicalPath;
            Group = this.Group;
            AppCode = this.AppCode;
            AppTags = this.AppTags;
            LibraryTags = this.LibraryTags;
            AssessTags = this.AssessTags;
            VersionTag = this.VersionTag;
            Metadata = this.Metadata;
            SessionId = this.SessionId;
            SessionMetadata = this.SessionMetadata;

        }

        // Public properties

        public string AppName { get => AppNameField; init => AppNameField = value; }
        public string VirtualPath { get => VirtualPathField; init => VirtualPathField = value; }
        public string PhysicalPath { get => PhysicalPathField; init => PhysicalPathField = value; }
        public string Group { get => GroupField; init => GroupField = value; }
        public string AppCode { get => AppCodeField; init => AppCodeField = value; }
        public string AppTags { get => AppTagsField; init => AppTagsField = value; }
        public string LibraryTags { get => LibraryTagsField; init => LibraryTagsField = value; }
        public string AssessTags { get => AssessTagsField; init => AssessTagsField = value; }
        public string VersionTag { get => VersionTagField; init => VersionTagField = value; }
        public string Metadata { get => MetadataField; init => MetadataField = value; }
        /// <summary>
        /// Unlike the init-only metadata above, these have public setters, so one instance is
        /// updated in place as activity and connection state change.
        /// </summary>
        public DateTime AppActivityLastUpdate { get => AppActivityLastUpdateField; set => AppActivityLastUpdateField = value; }
        public DateTime AppActivityLastSent { get => AppActivityLastSentField; set => AppActivityLastSentField = value; }
        public ApplicationStatus Status { get => StatusField; set => StatusField = value; }
        public bool IsConnected { get => IsConnectedField; set => IsConnectedField = value; }
        /// <summary>
        /// Computed on each read with no backing field, so it has no setter and takes no part in
        /// record equality.
        /// </summary>
        public bool ShouldBeAnalyzed => Status == ApplicationStatus.ShouldBeAnalyzed;
        /// <summary>
        /// Settable even though also given at construction, so a session can be replaced without
        /// building a new record.
        /// </summary>
        public string SessionId { get => SessionIdField; set => SessionIdField = value; }
        public string SessionMetadata { get => SessionMetadataField; set => SessionMetadataField = value; }
        public string EndorsedSessionId { get => EndorsedSessionIdField; set => EndorsedSessionIdField = value; }

    }

}
