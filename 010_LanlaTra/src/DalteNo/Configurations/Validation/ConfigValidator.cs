/*
 * Checks the configuration settings from one source against the known key table and returns a list
 * of issues. Each key is lowercased and looked up in the table, and a matched key's value goes
 * through ValidateValue, which delegates to the URL, CSV, metadata and type-conversion validators.
 * A key that does not match becomes an UnrecognizedKey issue unless it is a parent node or the
 * changed-key map accepts it. An optional global pass flags the session id and session metadata
 * keys when both are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations.Internals;
using DalteNo.Configurations.Internals.Translators;
using DalteNo.Configurations.Internals.ValueConverters;
using DalteNo.Configurations.Utilities;

namespace DalteNo.Configurations.Validation
{
    public class ConfigValidator : IConfigValidator
    {
        private readonly IConfigKeySource _configKeySource;
        private readonly IChangedKeyMap _changedKeyMap;
        private readonly IValueConvertersContainer _configValueConverter;
        private readonly ICsvValidator _csvValidator;
        private readonly IMetadataValidator _metadataValidator;
        private readonly ITelrarioUrlValidator _telrarioUrlValidator;

        public ConfigValidator(
            IConfigKeySource configKeySource,
            IValueConvertersContainer configValueConverter,
            ICsvValidator csvValidator,
            IMetadataValidator metadataValidator,
            IChangedKeyMap changedKeyMap,
            ITelrarioUrlValidator telrarioUrlValidator)
        {
            _configKeySource = configKeySource;
            _configValueConverter = configValueConverter;
            _csvValidator = csvValidator;
            _metadataValidator = metadataValidator;
            _changedKeyMap = changedKeyMap;
            _telrarioUrlValidator = telrarioUrlValidator;
        }

        public List<ConfigIssue> Validate(
            List<ConfigSetting> settings,
            string source,
            bool checkGlobalSettings = false)
        {
            Dictionary<string, ConfigKeyAttribute> validKeys = _configKeySource.GetKeys();
            List<string> parentNodeNames = _configKeySource.GetParentNodeNames();

            var issues = new List<ConfigIssue>();

            foreach (ConfigSetting setting in settings)
            {
                // Because of this lowercasing, the lookup, parent-node and changed-key checks only
                // match entries stored in lowercase; the issue still carries the setting as
                // written.
                string key = setting.Key.ToLowerInvariant();

                // If the key is known, validate its value
                if (validKeys.TryGetValue(key, out ConfigKeyAttribute configKey))
                {
                    // Each setting yields at most one issue, since ValidateValue returns at its
                    // first failing check.
                    ConfigErrorType errorType = ValidateValue(key, setting.Value, configKey, out string message);
                    if (errorType != ConfigErrorType.None)
                    {
                        issues.Add(new ConfigIssue(errorType, setting, configKey, source, message));
                    }
                }
                // Otherwise, it is unrecognized unless it is a parent node or an old and changed key
                else if (!parentNodeNames.Contains(key) && !_changedKeyMap.TryGetOldKey(key, out var _))
                {
                    var issue = new ConfigIssue(ConfigErrorType.UnrecognizedKey, setting, null, source);
                    issues.Add(issue);
                }
            }

            // The global pass only sees this one list, so it finds the conflict only when both
            // keys appear in the same settings list. The issue is attached to the session id
            // setting and its key attribute.
            if (checkGlobalSettings)
            {
                var sessionId = settings.FirstOrDefault(s => s.Key.ToLowerInvariant() == "application.session_id");
                if (sessionId != null)
                {
                    bool sessionMetadataExists = settings.Exists(s => s.Key.ToLowerInvariant() == "application.session_metadata");
                    if (sessionMetadataExists) 
                    {
                        issues.Add(new ConfigIssue(ConfigErrorType.MutuallyExclusiveSessionKeys, sessionId, validKeys["application.session_id"], source));
                    }
                }
            }
            return issues;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure decides the error type. A key with
        /// SupportedValues is judged only by exact, case-sensitive membership in that list, which
        /// bypasses the URL, CSV, metadata and conversion checks.
        /// </summary>
        private ConfigErrorType ValidateValue(string key, string value, ConfigKeyAttribute configKey, out string error)
        {
            error = null;

            // No value given - always ok
            if (value == null)
            {
                return ConfigErrorType.None;
            }

            if (configKey.SupportedValues != null)
            {
                var supportedValues = configKey.SupportedValues.ToList();
                if (!supportedValues.Contains(value))
                {
                    return ConfigErrorType.InvalidValue;
                }

                return ConfigErrorType.None;
            }

            if (key == "api.url")
            {
                if (!_telrarioUrlValidator.IsValid(value, out error))
                {
                    return ConfigErrorType.InvalidUriValue;
                }
            }

            if (IsCsvValue(key))
            {
                if (!_csvValidator.IsValid(value, out error))
                {
                    return ConfigErrorType.InvalidCsvValue;
                }
            }

            if (IsMetadataValue(key))
            {
                if (!_metadataValidator.IsValid(value, out error))
                {
                    return ConfigErrorType.InvalidMetadataValue;
                }
            }

            // Underscores act as digit separators for integer keys, so "1_000" becomes "1000"
            // before conversion; values for other types reach the converter unchanged.
            if (configKey.Type == typeof(int))
            {
                value = value.Replace("_", "");
            }

            // Values that passed the URL, CSV or metadata check must still convert to the key's
            // declared type.
            if (!_configValueConverter.TryConvert(configKey.Type, value, out var _))
            {
                return ConfigErrorType.InvalidValue;
            }

            return ConfigErrorType.None;
        }

        private static bool IsCsvValue(string keyName)
        {
            return keyName == "assess.tags" || keyName == "inventory.tags" || keyName == "application.tags" || keyName == "server.tags";
        }

        /// <summary>
        /// Plain metadata and session metadata share the key=value grammar checked by
        /// MetadataValidator.
        /// </summary>
        private static bool IsMetadataValue(string keyName)
        {
            return keyName == "application.metadata" || keyName == "application.session_metadata";
        }
    }
}
