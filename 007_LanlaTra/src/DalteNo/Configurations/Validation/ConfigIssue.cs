/*
 * Holds one validation finding, built from the issue type, the setting, the key's attribute, a
 * source name and an optional message, and turns it into readable text. The constructor maps raw
 * source identifiers to short names. ToString picks a template by issue type and appends the YAML
 * position when the setting came from YAML. It caches the result on first use. Invalid-value text
 * lists the attribute's supported values, or the enum names for enum types.
 */
using DalteNo.Configurations.Utilities;

namespace DalteNo.Configurations.Validation
{
    /// <summary>
    /// This class captures details related to an issue encountered when validating configuration.
    /// </summary>
    public class ConfigIssue
    {
        /// <summary>
        /// Text built on the first ToString call; every property is get-only, so the cached text
        /// never goes stale.
        /// </summary>
        private string _toStringValue;

        /// <summary>
        /// Only some templates include message (CSV, metadata, missing setting), and it is the
        /// fallback text for unlisted issue types.
        /// </summary>
        public ConfigIssue(ConfigErrorType issueType, ConfigSetting setting, ConfigKeyAttribute attribute, string configSource, string message = null)
        {
            IssueType = issueType;
            Setting   = setting;
            Attribute = attribute;
            
            // map the source type into the friendlier name
            ConfigSource = GetFriendlySourceName(configSource);

            Message   = message;
        }

        /// <summary>
        /// Type of issue encountered during validation.
        /// </summary>
        public ConfigErrorType IssueType { get; }

        /// <summary>
        /// Setting as provided by the user.
        /// </summary>
        public ConfigSetting Setting { get; }

        /// <summary>
        /// Expectations pertaining to the setting.
        /// </summary>
        public ConfigKeyAttribute Attribute { get; }

        /// <summary>
        /// The source of the setting; e.g. yaml-config or telrario-ui-server-settings.
        /// </summary>
        public string ConfigSource { get; }

        /// <summary>
        /// Details about issue encountered during validation.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Identifiers not listed, including null, pass through unchanged, so "custom-source" stays
        /// "custom-source". Both TelrarioUI identifiers map to one name.
        /// </summary>
        public static string GetFriendlySourceName(string configSource)
        {
            switch(configSource)
            {
                case "yaml-config":
                    return "yaml";

                case "netframework-system-configuration":
                    return "web.config";

                case "telrario-ui-app-settings":
                case "telrario-ui-server-settings":
                    return "TelrarioUI";
            }

            return configSource;
        }

        public override string ToString()
        {
            // The first call builds and stores the string; later calls return the stored one
            // without rebuilding it.
            return _toStringValue ?? (_toStringValue = GetStringValue());
        }

        private string GetStringValue()
        {
            var value = GetMessageByIssueType();

            if(Setting is YamlSetting yamlSetting)
            {
                value += $" (line:{yamlSetting.Line}, col:{yamlSetting.KeyColumn})";
            }

            return value;
        }

        private string GetMessageByIssueType()
        {
            switch(IssueType)
            {
                case ConfigErrorType.InvalidYamlSyntax:
                    return "Invalid YAML structure. Agent was not able to parse provided YAML file.";

                case ConfigErrorType.UnrecognizedKey:
                    var nameMatches = Setting.Key == Setting.UserKey; // false if transformed, true if not transformed

                    // was not transformed or has no user key
                    if(nameMatches || string.IsNullOrEmpty(Setting.UserKey))
                    {
                        return $"Unknown Parameter '{Setting.Key}' with value '{Setting.Value}' from {ConfigSource}. The configuration key is not recognized.";
                    }

                    return $"Unknown Parameter '{Setting.Key}' with value '{Setting.Value}' from {ConfigSource}. User-provided key was '{Setting.UserKey}'. The configuration key is not recognized.";

                case ConfigErrorType.InvalidUriValue:
                    return $"Invalid Value '{Setting.Value}' for '{Setting.Key}' from {ConfigSource}. The value is not a well-formed URI.";

                case ConfigErrorType.MutuallyExclusiveSessionKeys:
                    return $"Configuration settings `application.session_id` and `application.session_metadata` are mutually exclusive; if both are set, the agent will be disabled.";

                case ConfigErrorType.InvalidCsvValue:
                    return $"Invalid Value '{Setting.Value}' for '{Setting.Key}' from {ConfigSource}. The value is not a valid comma-separated list. {Message}";

                case ConfigErrorType.InvalidMetadataValue:
                    return $"Invalid Value '{Setting.Value}' for '{Setting.Key}' from {ConfigSource}. The value is not a valid RFC-2253 formatted string. {Message}";

                case ConfigErrorType.InvalidValue:
                    return GetInvalidValueMessage();

                case ConfigErrorType.MissingSetting:
                    // Message supplies the consequence, such as the communication warning that the
                    // combined validator passes in.
                    return $"Required Setting '{Setting.Key}' not found. {Message}";
            }

            // Issue types without a template fall back to Message, and if that is null, to
            // object's default ToString, which gives the type name.
            return Message ?? base.ToString();
        }

        private string GetInvalidValueMessage()
        {
            // Without an attribute, no expected type or supported values are known, so only the
            // value, key and source are reported.
            if(Attribute == null)
            {
                return $"Invalid Value '{Setting.Value}' for '{Setting.Key}' from {ConfigSource}.";
            }

            string validValues = null;

            // An explicit SupportedValues list takes priority over enum names. An enum type with
            // names Off and On yields "Supported Values are [Off, On]".
            if(Attribute.SupportedValues != null)
            {
                validValues = string.Join(", ", Attribute.SupportedValues);
            }
            else if(Attribute.Type.IsEnum)
            {
                var enumValues = System.Enum.GetNames(Attribute.Type);
                validValues = string.Join(", ", enumValues);
            }

            var message = $"Invalid Value '{Setting.Value}' for '{Setting.Key}' from {ConfigSource}. Value is not the expected type of '{Attribute.Type}'.";

            // Non-enum types with no SupportedValues list get no supported-values suffix, only the
            // expected-type sentence.
            if(!string.IsNullOrEmpty(validValues))
            {
                message += $" Supported Values are [{validValues}].";
            }

            return message;
        }
    }
}
