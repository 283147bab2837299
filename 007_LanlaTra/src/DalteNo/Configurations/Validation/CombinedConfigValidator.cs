/*
 * Checks a configuration for problems that span keys or that stop communication. It reports when
 * both session keys are set, and when any of four api settings is missing or empty. Validate is a
 * lazy iterator, so no check runs until the caller enumerates. Each issue carries the key's
 * attribute, looked up in the key source's dictionary.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Utilities;

namespace DalteNo.Configurations.Validation
{
    public class CombinedConfigValidator : ICombinedConfigValidator
    {
        private readonly IConfigKeySource _configKeySource;

        public CombinedConfigValidator(IConfigKeySource configKeySource)
        {
            _configKeySource = configKeySource;
        }

        public IEnumerable<ConfigIssue> Validate(IConfiguration config)
        {
            // Indexing this dictionary below throws KeyNotFoundException if a checked key is not
            // among its entries.
            var configKeys = _configKeySource.GetKeys();

            var sessionId       = config.GetStringValue("application.session_id");
            var sessionMetadata = config.GetStringValue("application.session_metadata");

            // Only a clash of two non-empty values is reported. For example, session_id "abc" with
            // an empty session_metadata yields no issue.
            if (!string.IsNullOrEmpty(sessionId) && !string.IsNullOrEmpty(sessionMetadata))
            {
                yield return new ConfigIssue(ConfigErrorType.MutuallyExclusiveSessionKeys,
                                             new ConfigSetting("application.session_id"),
                                             configKeys["application.session_id"],
                                             "configuration");
            }

            // The four required api settings are checked in a fixed order, so their issues come
            // out as url, api_key, service_key, then user_name.
            var apiUrl = CheckCommunicationRequiredSetting(config, configKeys, "api.url");

            if (apiUrl != null)
            {
                yield return apiUrl;
            }

            var apiKey = CheckCommunicationRequiredSetting(config, configKeys, "api.api_key");

            if (apiKey != null)
            {
                yield return apiKey;
            }

            var serviceKey = CheckCommunicationRequiredSetting(config, configKeys, "api.service_key");

            if (serviceKey != null)
            {
                yield return serviceKey;
            }

            var userName = CheckCommunicationRequiredSetting(config, configKeys, "api.user_name");

            if (userName != null)
            {
                yield return userName;
            }
        }

        /// <summary>
        /// Returns a MissingSetting issue when the value is null or empty, and null otherwise;
        /// Validate yields only the non-null results.
        /// </summary>
        private ConfigIssue CheckCommunicationRequiredSetting(IConfiguration config, Dictionary<string, ConfigKeyAttribute> configKeys, string key)
        {
            if(string.IsNullOrEmpty(config.GetStringValue(key)))
            {
                return new ConfigIssue(ConfigErrorType.MissingSetting, 
                                       new ConfigSetting(key), 
                                       configKeys[key],
                                       "configuration",
                                       "Agent will not be able to communicate with the TelrarioUI.");
            }

            return null;
        }
    }
}
