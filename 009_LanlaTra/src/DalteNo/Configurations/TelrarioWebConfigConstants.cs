namespace DalteNo.Configurations
{
    /// <summary>
    /// Two key sets for the same settings: the Telrario.* keys are the web.config appSettings
    /// names, and the lowercase CC_ keys are the TelrarioConfig.xml names.
    /// </summary>
    public static class TelrarioWebConfigConstants
    {
        /// <summary>
        /// Application name to use
        /// </summary>
        public const string APP_NAME_KEY = "Telrario.AppName";

        /// <summary>
        /// Application version to use
        /// </summary>
        public const string APP_VERSION_KEY = "Telrario.AppVersion";

        /// <summary>
        /// Application group to use
        /// </summary>
        public const string APP_GROUP = "Telrario.AppGroup";

        /// <summary>
        /// Tags to use for the application
        /// </summary>
        public const string APP_TAGS = "Telrario.AppTags";

        /// <summary>
        /// Tags to use for the library vulnerabilities
        /// </summary>
        public const string APP_LIB_TAGS = "Telrario.LibraryTags";

        /// <summary>
        /// Tags to use for the application findings
        /// </summary>
        public const string APP_FINDING_TAGS = "Telrario.FindingTags";

        /// <summary>
        /// Custom metadata for the application
        /// </summary>
        public const string APP_METADATA = "Telrario.Metadata";

        /// <summary>
        /// A session id to start new sessions in Telrario at startup
        /// </summary>
        public const string APP_SESSION_ID = "Telrario.SessionId";

        /// <summary>
        /// Enables assignment of the session metadata to apply to a session id.
        /// </summary>
        public const string APP_SESSION_METADATA = "Telrario.SessionMetadata";

        /// <summary>
        /// Application name
        /// TelrarioConfig.xml - common config for all sensors
        /// </summary>
        public const string CC_APP_NAME = "telrario.application.name";

        /// <summary>
        /// Each CC_ constant pairs with the appSettings key of the same suffix above, except
        /// CC_APP_CODE, which has no appSettings counterpart here.
        /// </summary>
        public const string CC_APP_VERSION = "telrario.application.version";
        public const string CC_APP_GROUP = "telrario.application.group";
        public const string CC_APP_CODE = "telrario.application.code";
        public const string CC_APP_TAGS = "telrario.application.tags";
        /// <summary>
        /// Library tags live under the inventory section, not under application.
        /// </summary>
        public const string CC_APP_LIB_TAGS = "telrario.inventory.tags";
        /// <summary>
        /// Finding tags live under the assess section.
        /// </summary>
        public const string CC_APP_FINDING_TAGS = "telrario.assess.tags";
        public const string CC_APP_METADATA = "telrario.application.metadata";
        public const string CC_APP_SESSION_ID = "telrario.application.session_id";
        public const string CC_APP_SESSION_METADATA = "telrario.application.session_metadata";
    }
}
