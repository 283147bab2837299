/*
 * Describes one configuration problem and turns it into a user-facing text. The constructor maps
 * the raw source name to a friendlier label, and ToString builds the text once from the issue
 * type, setting, attribute and optional message, then caches it. For a setting read from YAML, the
 * text ends with its line and key column. Invalid-value texts also list the accepted values, taken
 * from the attribute's supported values or, failing that, from the enum names of its type.
 */
using System;
using DalteNo.Configurations.Utilities;

namespace DalteNo.Configurations.Validation
{
    /// <summary>
    /// A wrapper for a detected configuration issue.
    /// </summary>
    public class ConfigIssue
    {
        /// <summary>
        /// Holds the built text after the first ToString; since every input is read-only, the
        /// cached text stays valid.
        /// </summary>
        private string _toStringValue;

        /// <summary>
        /// The type of issue detected by the validator.
        /// </summary>
        public ConfigErrorType IssueType { get; }

        /// <summary>
        /// The setting on which the issue occured.
        /// </summary>
        public ConfigSetting Setting { get; }

        /// <summary>
        /// The attribute metadata for the configuration key.
        /// </summary>
        public ConfigKeyAttribute Attribute { get; }

        /// <summary>
        /// Where the configuration was sourced from.
        /// </summary>
        public string ConfigSource { get; }

        /// <summary>
        /// Optional message for the issue. If null, ToString() will return a value
        /// based on the issue type.
        /// </summary>
        public string Message { get; }

        public ConfigIssue(ConfigErrorType issueType, ConfigSetting setting, ConfigKeyAttribute attribute, string configSource, string message = null)
        {
            IssueType = issueType;
            Setting = setting;
            Attribute = attribute;
            // Stored already mapped, so ConfigSource holds labels such as "yaml" rather than
            // "yaml-config".
            ConfigSource = GetFriendlySourceName(configSource);
            Message = message;
        }

        /// <summary>
        /// For config source names that have a code-represented friendliness name for end users.
        /// </summary>
        public static string GetFriendlySourceName(string configSource)
        {
            if (configSource == "yaml-config")
            {
                return "yaml";
            }

            if (configSource == "netframework-system-configuration")
            {
                return "web.config";
            }

            if (configSource == "telrario-ui-app-settings" ||
                configSource == "telrario-ui-server-settings")
            {
                return "TelrarioUI";
            }

            // Unknown names, including null, are returned unchanged.
            return configSource;
        }

        public override string ToString()
        {
            // Builds the text on the first call only; later calls return the stored string.
            return _toStringValue ?? (_toStringValue = GetStringValue());
        }

        private string GetStringValue()
        {
            string value = GetMessageByIssueType();

            if (Setting is YamlSetting yamlSetting)
            {
                value += string.Format(" (line:{0}, col:{1})", yamlSetting.Line, yamlSetting.KeyColumn);
            }

            return value;
        }

        private string GetMessageByIssueType()
        {
            switch (IssueType)
            {
                case ConfigErrorType.InvalidYamlSyntax:
                    return "Invalid YAML structure. Agent was not able to parse provided YAML file.";

                case ConfigErrorType.UnrecognizedKey:
                    // The user-provided key is mentioned only when it is non-empty and differs
                    // from Key.
                    if(Setting.Key != Setting.UserKey && !string.IsNullOrEmpty(Setting.UserKey))
                        return "Unknown Parameter '" + Setting.Key + "' with value '" + Setting.Value + "' from " +
                               ConfigSource + ". User-provided key was '" + Setting.UserKey +
                               "'. The configuration key is not recognized.";
                    return "Unknown Parameter '" + Setting.Key + "' with value '" + Setting.Value + "' from " +
                           ConfigSource + ". The configuration key is not recognized.";

                case ConfigErrorType.InvalidUriValue:
                    return "Invalid Value '" + Setting.Value + "' for '" + Setting.Key + "' from " + ConfigSource +
                           ". The value is not a well-formed URI.";


                case ConfigErrorType.MutuallyExclusiveSessionKeys:
                    return "Configuration settings `application.session_id` and `application.session_metadata` are " +
                           "mutually exclusive; if both are set, the agent will be disabled.";

                case ConfigErrorType.InvalidCsvValue:
                    // A null Message concatenates as an empty string, so the text then ends with
                    // the fixed sentence and a trailing space.
                    return "Invalid Value '" + Setting.Value + "' for '" + Setting.Key + "' from " + ConfigSource +
                           ". The value is not a valid comma-separated list. " + Message;

                case ConfigErrorType.InvalidMetadataValue:
                    return "Invalid Value '" + Setting.Value + "' for '" + Setting.Key + "' from " + ConfigSource +
                           ". The value is not a valid RFC-2253 formatted string. " + Message;

                case ConfigErrorType.InvalidValue:
                    return GetInvalidValueMessage();

                case ConfigErrorType.MissingSetting:
                    // Message here carries the consequence of the missing key, such as the text
                    // supplied by the combined validator.
                    return "Required Setting '" + Setting.Key + "' not found. " + Message;

                default:
                    // Types without a dedicated text fall back to Message, or, when Message is
                    // null, to object's ToString, which gives the class's full type name.
                    return Message ?? base.ToString();
            }
        }

        private string GetInvalidValueMessage()
        {
            // Without key metadata, neither the expected type nor the accepted values are known,
            // so only the value, key and source are reported.
            if (Attribute == null)
            {
                return "Invalid Value '" + Setting.Value + "' for '" + Setting.Key +
                       "' from " + ConfigSource + ".";
            }

            string supportedValuesCsv = null;

            // Explicit supported values take precedence over enum names; for an enum type with
            // names Low and High and no supported values, the list is "Low, High".
            if (Attribute.SupportedValues != null)
            {
                supportedValuesCsv = string.Join(", ", Attribute.SupportedValues);
            }
            else if (Attribute.Type.IsEnum)
            {
                var names = Enum.GetNames(Attribute.Type);
                supportedValuesCsv = string.Join(", ", names);
            }


            string message = string.Format(
                "Invalid Value '{0}' for '{1}' from {2}. Value is not the expected type of '{3}'.",
                Setting.Value,
                Setting.Key,
                ConfigSource,
                Attribute.Type);

            // An empty list, from an empty supported-values collection or a non-enum type, adds
            // nothing to the message.
            if (!string.IsNullOrEmpty(supportedValuesCsv))
            {
                message = message + " Supported Values are [" + supportedValuesCsv + "].";
            }

            return message;
        }
    }
}
