namespace DalteNo.Configurations.Internals.Models
{
    /// <summary>
    /// Defines common dialects for configuration keys.
    /// </summary>
    public enum KeyDialect
    {
        /// <summary>
        /// Unknown key dialect.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Common configuration dialect e.g telrario.http.connection_timeout_ms
        /// </summary>
        Common,

        /// <summary>
        /// Legacy common configuration e.g TelrarioConnectTimeout
        /// </summary>
        LegacyCommon,

        /// <summary>
        /// Environment configuration style e.g TELRARIO_CONNECT_TIMEOUT
        /// </summary>
        Environment,

        /// <summary>
        /// Legacy App Settings config style e.g TelrarioConnectTimeout
        /// </summary>
        LegacyAzureEnvironment,

        /// <summary>
        /// Legacy Environment config style e.g TELRARIO_CONNECT_TIMEOUT
        /// </summary>
        LegacySystemConfiguration
    }
}
