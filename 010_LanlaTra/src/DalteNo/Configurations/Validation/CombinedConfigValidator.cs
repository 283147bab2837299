/*
 * Checks the loaded configuration for rules that span several keys: the two session keys may not
 * both be set, and the API url, api key, service key and user name must each be present. Issues
 * are produced lazily in that fixed order, and each is tied to its key's attribute, looked up from
 * the key source.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Utilities;

namespace DalteNo.Configurations.Validation
{
    /// <summary>
    /// Should contain validation sequences that depend on multiple config sources
    /// to function, and/or cross-key validation rules.
    /// </summary>
    public class CombinedConfigValidator : ICombinedConfigValidator
    {
        private readonly IConfigKeySource _configKeySource;

        public CombinedConfigValidator(IConfigKeySource configKeySource)
        {
            _configKeySource = configKeySource;
        }

        /// <inheritdoc />
        public IEnumerable<ConfigIssue> Validate(IConfiguration config)
        {
            // Runs only once enumeration starts, because the method is an iterator; every key
            // looked up below must be in this dictionary, or the indexer throws
            // KeyNotFoundException.
            var configKeys = _configKeySource.GetKeys();


            //session id and session metadata are mutually exclusive conditions
            var sessionId = config.GetStringValue("application.session_id");
            var sessionMetadata = config.GetStringValue("application.session_metadata");

            // Only one issue is raised, and it is attributed to the session id key; for example,
            // id "abc" with metadata "x" yields one issue, while either key alone yields none.
            if (!string.IsNullOrEmpty(sessionId) && !string.IsNullOrEmpty(sessionMetadata))
            {
                yield return new ConfigIssue(
                    ConfigErrorType.MutuallyExclusiveSessionKeys,
                    new ConfigSetting("application.session_id"),
                    configKeys["application.session_id"],
                    "configuration");
            }

            //url is required in the configuration today
            var issue = CheckCommunicationRequiredSetting(config, configKeys, "api.url");
            if (issue != null)
            {
                yield return issue;
            }

            //credentials
            issue = CheckCommunicationRequiredSetting(config, configKeys, "api.api_key");
            if (issue != null)
            {
                yield return issue;
            }

            issue = CheckCommunicationRequiredSetting(config, configKeys, "api.service_key");
            if (issue != null)
            {
                yield return issue;
            }

            issue = CheckCommunicationRequiredSetting(config, configKeys, "api.user_name");
            if (issue != null)
            {
                yield return issue;
            }
        }

        private ConfigIssue CheckCommunicationRequiredSetting(IConfiguration config, Dictionary<string, ConfigKeyAttribute> configKeys, string key)
        {
            var value = config.GetStringValue(key);
            // Null and empty count as missing, but a whitespace-only value passes.
            if (string.IsNullOrEmpty(value))
            {
                return new ConfigIssue(
                    ConfigErrorType.MissingSetting,
                    new ConfigSetting(key),
                    configKeys[key],
                    "configuration",
                    message: "Agent will not be able to communicate with the TelrarioUI.");
            }

            // Null tells the caller there is nothing to yield.
            return null;
        }
    }
}
