/*
 * Gives named getters for the non-enum value types bool, int, string and string[], each a one-line
 * call to IConfiguration.GetValue with that type argument. As in the enum extensions, every type
 * has both a name-only overload and an overload that forwards Features and AppCreationSettings.
 */
using DalteNo.TeamServerMessages;

namespace DalteNo.Configurations
{
    /// <summary>
    /// Extension methods for getting a typed configuration value from an IConfiguration.
    /// </summary>
    public static class ConfigurationExtensions
    {
        public static bool GetBoolValue(this IConfiguration config, string name) =>
            config.GetValue<bool>(name);

        /// <summary>
        /// features and appSettings are handed on unchanged; this class does no checking or
        /// conversion of its own.
        /// </summary>
        public static bool GetBoolValue(this IConfiguration config, string name,
            Features features, AppCreationSettings appSettings) =>
            config.GetValue<bool>(name, features, appSettings);

        public static int GetIntValue(this IConfiguration config, string name) =>
            config.GetValue<int>(name);

        public static int GetIntValue(this IConfiguration config, string name,
            Features features, AppCreationSettings appSettings) =>
            config.GetValue<int>(name, features, appSettings);

        public static string GetStringValue(this IConfiguration config, string name) =>
            config.GetValue<string>(name);

        public static string GetStringValue(this IConfiguration config, string name,
            Features features, AppCreationSettings appSettings) =>
            config.GetValue<string>(name, features, appSettings);

        /// <summary>
        /// The array comes straight from GetValue&lt;string[]&gt;; this method neither copies nor
        /// splits it.
        /// </summary>
        public static string[] GetStringArrayValue(this IConfiguration config, string name) =>
            config.GetValue<string[]>(name);

        public static string[] GetStringArrayValue(this IConfiguration config, string name,
            Features features, AppCreationSettings appSettings) =>
            config.GetValue<string[]>(name, features, appSettings);
    }
}
