namespace DalteNo.SensorsMessages
{
    using global::ProtoBuf;

    /// <summary>
    /// Protobuf serializes the ordinal, so new statuses must go at the end. Unreported is 0 and is
    /// the default for an unset field.
    /// </summary>
    [ProtoContract]
    public enum ApplicationStatus
    {
        Unreported, //Not reported
        Archived,
        AppCreateFailed, //appcreate web service calls failed
        ServerStartFailed, //serverstart web service calls failed
        MetadataError, //unable to get metadata for app
        /// <summary>
        /// ShouldBeAnalyzed is a status value, separate from the ShouldBeAnalyzed property in
        /// IRequestApplicationInfo.
        /// </summary>
        ShouldBeAnalyzed,
    }

    /// <summary>
    /// Identifiers for the different message types that can be sent from the profiler.
    /// </summary>
    [ProtoContract]
    public enum ProfilerMessageType
    {
        /// <summary>
        /// Used to indicate an invalid profiler message type.
        /// </summary>
        None,

        /// <summary>
        /// The subtype for <see cref="ServerStartupMessage"/>
        /// </summary>
        Profiler_ServerStartup = 3,

        /// <summary>
        /// The subtype for <see cref="StatusMessage"/>
        /// </summary>
        Profiler_Status = 4,

        /// <summary>
        /// The subtype for the <see cref="RequestSensorsConfigMessage"/>
        /// </summary>
        Sensors_GetConfig = 10,

        /// <summary>
        /// The subtype for the <see cref="RequestSensorsUpdateMessage"/>
        /// </summary>
        Sensors_GetConfigUpdate = 11,

        /// <summary>
        /// The subtype for the <see cref="SensorsAppPoolStatusMessage"/>
        /// </summary>
        Sensors_AppPoolStatus = 12,

        /// <summary>
        /// The subtype for the <see cref="SensorsNewFindingMessage"/>
        /// </summary>
        Sensors_NewFinding = 13,

        /// <summary>
        /// The subtype for the <see cref="SensorsApplicationActivityMessage"/>
        /// </summary>
        Sensors_ApplicationActivity = 15,

        /// <summary>
        /// The subtype for the <see cref="SensorsApplicationUpdateAck"/>
        /// </summary>
        Sensors_ApplicationUpdate = 16,

        /// <summary>
        /// Numbers are explicit and some are skipped (1, 2, 5 to 9 and 14). Keep each number fixed,
        /// because the sender and the receiver must agree on it.
        /// </summary>
        Sensors_PotentialSecurityControl = 17,

        /// <summary>
        /// The subtype for the <see cref="TeamServerMessages.RemoteStatusMessage"/>
        /// </summary>
        Sensors_RemoteStatusMessage = 18,

        /// <summary>
        /// A new type needs a number that has not been used yet, not the next gap.
        /// </summary>
        Sensors_Initialization = 19,
    }
}
