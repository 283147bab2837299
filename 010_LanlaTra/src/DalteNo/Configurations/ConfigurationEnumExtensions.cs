using DalteNo.Logs;
using DalteNo.Configurations.Enums;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect.Syslog;
using DalteNo.TeamServerMessages.ServerStartup;
using DalteNo.TeamServerMessages;

namespace DalteNo.Configurations
{
    ///<summary>
    /// An extension class to add enumerated value accessor methods
    /// to an IConfiguration instance. Pattern: Decorator.
    ///</summary>
    public static class ConfigurationEnumExtensions
    {
        /// <summary>
        /// Returns the specified ServerLogLevel for this Configuration object.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="name">The ServerLogLevel key.</param>
        /// <returns>The value of the specified ServerLogLevel key.</returns>
        public static TeamServerLogLevel GetLogLevelValue(this IConfiguration config, string name)
        {
            // The enum type argument alone picks the conversion. This method adds no default,
            // validation or fallback, so a missing or unrecognised key behaves exactly as
            // config.GetValue does for TeamServerLogLevel. Keep these helpers as thin forwarders
            // so every caller sees the same result for the same key.
            return config.GetValue<TeamServerLogLevel>(name);
        }

        /// <summary>
        /// Returns the specified LoggingLevel for this Configuration object.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="name">The LoggingLevel key.</param>
        /// <returns>The value of the specified LoggingLevel.</returns>
        public static LoggingLevel GetLoggingLevelValue(this IConfiguration config, string name)
        {
            // LoggingLevel is a different enum from TeamServerLogLevel. Reading one key
            // through the wrong helper converts it against the other enum's names.
            return config.GetValue<LoggingLevel>(name);
        }

        /// <summary>
        /// Returns the specified ServerEnvironment for this Configuration object.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="name">The ServerEnvironment key.</param>
        /// <returns>The value of the specified ServerEnvironment key.</returns>
        public static ServerEnvironment GetServerEnvironmentValue(this IConfiguration config, string name)
        {
            // The key is passed through unchanged, so its spelling must match the one the
            // configuration source uses.
            return config.GetValue<ServerEnvironment>(name);
        }

        /// <summary>
        /// Returns the specified StackTraceConfiguration for this Configuration object.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="name">The StackTraceConfiguration key.</param>
        /// <returns>The value of the specified StackTraceConfiguration key.</returns>
        public static StackTraceConfiguration GetStackTraceConfigurationValue(this IConfiguration config, string name)
        {
            // Nothing here narrows the result to the declared StackTraceConfiguration members. Any
            // value GetValue yields is returned as it stands.
            return config.GetValue<StackTraceConfiguration>(name);
        }

        /// <summary>
        /// Returns the specified SyslogConnectionType for this Configuration object.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="name">The SyslogConnectionType key.</param>
        /// <returns>The value of the specified SyslogConnectionType key.</returns>
        public static SyslogConnectionType GetSyslogConnectionTypeValue(this IConfiguration config, string name)
        {
            // The connection type and the severity below are read from separate keys. Neither read
            // depends on the other, so the order in which callers read them does not matter.
            return config.GetValue<SyslogConnectionType>(name);
        }

        /// <summary>
        /// Returns the specified SyslogSeverity for this Configuration object.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="name">The SyslogSeverity key.</param>
        /// <returns>The value of the specified SyslogSeverity key.</returns>
        public static SyslogSeverity GetSyslogSeverityValue(this IConfiguration config, string name)
        {
            // The value comes straight from GetValue<SyslogSeverity>. No mapping to numeric syslog
            // levels happens in this method.
            return config.GetValue<SyslogSeverity>(name);
        }

        /// <summary>
        /// Returns the specified ProtectionMode for this Configuration object.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="name">The ProtectionMode key.</param>
        /// <returns>The value of the specified ProtectionMode key.</returns>
        public static ProtectionMode GetProtectionModeValue(this IConfiguration config, string name)
        {
            // Callers that change protection behaviour get exactly what GetValue<ProtectionMode>
            // returns for the key. Any defaulting on a missing key belongs to GetValue, not to
            // this helper.
            return config.GetValue<ProtectionMode>(name);
        }
    }
}
