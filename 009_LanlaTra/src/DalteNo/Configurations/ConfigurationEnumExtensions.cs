/*
 * Wraps the generic IConfiguration.GetValue call in one named getter for each enum setting type,
 * so callers get LogLevel, ServerEnvironment, StackTraceConfiguration, SyslogConnectionType,
 * SyslogSeverity or ProtectionMode without writing the type argument. Each type has two overloads.
 * One takes only the setting name; the other also passes Features and AppCreationSettings through
 * to the matching GetValue overload. No method adds logic of its own, so lookup, conversion and
 * any failure come entirely from GetValue.
 */
using DalteNo.Configurations.Enums;
using DalteNo.Configurations.Internals.ValueConverters.Enums;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;

namespace DalteNo.Configurations
{
    /// <summary>
    /// Extension methods for getting a typed configuration value from an IConfiguration.
    /// </summary>
    public static class ConfigurationEnumExtensions
    {
        /// <summary>
        /// Name-only form; the result is whatever GetValue&lt;LogLevel&gt; returns for that name.
        /// </summary>
        public static LogLevel GetLogLevelValue(this IConfiguration config, string name) =>
            config.GetValue<LogLevel>(name);

        /// <summary>
        /// Same lookup, but features and appSettings go unchanged to the three-argument GetValue
        /// overload, which is where they take effect.
        /// </summary>
        public static LogLevel GetLogLevelValue(this IConfiguration config, string name, Features features,
            AppCreationSettings appSettings) =>
            config.GetValue<LogLevel>(name, features, appSettings);

        public static ServerEnvironment GetServerEnvironmentValue(this IConfiguration config, string name) =>
            config.GetValue<ServerEnvironment>(name);

        /// <summary>
        /// Like every wide overload here, this differs from its name-only twin only in forwarding
        /// features and appSettings.
        /// </summary>
        public static ServerEnvironment GetServerEnvironmentValue(this IConfiguration config, string name, Features features,
            AppCreationSettings appSettings) =>
            config.GetValue<ServerEnvironment>(name, features, appSettings);

        public static StackTraceConfiguration GetStackTraceConfigurationValue(this IConfiguration config, string name) =>
            config.GetValue<StackTraceConfiguration>(name);

        public static StackTraceConfiguration GetStackTraceConfigurationValue(this IConfiguration config, string name,
            Features features, AppCreationSettings appSettings) =>
            config.GetValue<StackTraceConfiguration>(name, features, appSettings);

        /// <summary>
        /// The getter and its type argument must name the same enum, because the method returns
        /// GetValue's result as is.
        /// </summary>
        public static SyslogConnectionType GetSyslogConnectionTypeValue(this IConfiguration config, string name) =>
            config.GetValue<SyslogConnectionType>(name);

        public static SyslogConnectionType GetSyslogConnectionTypeValue(this IConfiguration config, string name,
            Features features, AppCreationSettings appSettings) =>
            config.GetValue<SyslogConnectionType>(name, features, appSettings);

        public static SyslogSeverity GetSyslogSeverityValue(this IConfiguration config, string name) =>
            config.GetValue<SyslogSeverity>(name);

        public static SyslogSeverity GetSyslogSeverityValue(this IConfiguration config, string name,
            Features features, AppCreationSettings appSettings) =>
            config.GetValue<SyslogSeverity>(name, features, appSettings);

        public static ProtectionMode GetProtectionModeValue(this IConfiguration config, string name) =>
            config.GetValue<ProtectionMode>(name);

        public static ProtectionMode GetProtectionModeValue(this IConfiguration config, string name,
            Features features, AppCreationSettings appSettings) =>
            config.GetValue<ProtectionMode>(name, features, appSettings);
    }
}
