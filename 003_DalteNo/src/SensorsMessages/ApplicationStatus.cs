using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    /// <summary>
    /// Values are explicit and serialized with protobuf, so the numbers must not change. Unreported
    /// = 0 is also the default value.
    /// </summary>
    [ProtoContract]
    public enum ApplicationStatus
    {
        /// <summary>
        /// The state of the app has not been reported to the teamserver.
        /// </summary>
        Unreported = 0,

        /// <summary>
        /// This server is out of date and has been replaced by another application for the same physical path.
        /// </summary>
        Archived = 1,

        /// <summary>
        /// The host app cannot create an application instance.
        /// </summary>
        AppCreateFailed = 2,

        /// <summary>
        /// The host app knows that the physical path of the app being reported is not a monitored server.
        /// </summary>
        ServerStartFailed = 3,

        /// <summary>
        /// Reports a failure in app metadata.
        /// </summary>
        MetadataError = 4,

        /// <summary>
        /// Stored alongside the failure states, yet the interface also exposes a separate
        /// ShouldBeAnalyzed flag.
        /// </summary>
        ShouldBeAnalyzed = 5,
    }
}
