/*
 * Maps dotted configuration names to TELRARIO__-prefixed environment variable names, reads their
 * values through the injected environment, and lists configured keys by turning the process's
 * TELRARIO__ variables back into dotted names. GetValue first tries the name as given, then the
 * replacement name that Constants.ChangedKeyMap reports for it. Nothing is cached, so each lookup
 * reads the environment again, and the monitoring and update members do nothing.
 */
using DalteNo.TeamServerMessages.AppCreate;
namespace DalteNo.CommonConfig.Providers
{
    using System.Collections.Generic;
    using System.Linq;
    using DalteNo.Configurations.Util;
    using DalteNo.Logs;
    using DalteNo.TeamServerMessages;
    using DalteNo.Wrappers;

    /// <summary>
    /// Reads configuration from environment variables named TELRARIO__ plus the dotted key in upper
    /// case. It never raises ConfigChanged and always reports version 0.
    /// </summary>
    public class EnvironmentConfigProvider : IConfigProvider
    {
        private readonly IEnvironment environment;
        public event System.EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        public EnvironmentConfigProvider(IEnvironment environment)
        {
            this.environment = environment;
        }

        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            var configKey = CreateEnvKey(name);
            var configValue = this.environment.GetEnvironmentVariable(configKey);
            // An empty variable counts as unset, so it falls through to the moved-key lookup
            // instead of returning an empty string.
            if (!string.IsNullOrEmpty(configValue))
            {
                value = configValue;
                return true;
            }

            // The replacement name is only tried when the name as given yields nothing, so the
            // name as given wins when both are set.
            if (Constants.ChangedKeyMap.HasKeyMoved(name, out string changedKey))
            {
                var changedConfigKey = CreateEnvKey(changedKey);
                configValue = this.environment.GetEnvironmentVariable(changedConfigKey);
                if (!string.IsNullOrEmpty(configValue))
                {
                    value = configValue;
                    return true;
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Each dot becomes a double underscore and the result is upper-cased, so
        /// "agent.logger.level" becomes "TELRARIO__AGENT__LOGGER__LEVEL".
        /// </summary>
        public static string CreateEnvKey(string name)
        {
            // Invariant upper-casing keeps the variable name the same whatever the current culture
            // is.
            return $"TELRARIO__{name.Replace(".", "__").ToUpperInvariant()}";
        }

        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            var allEnvironmentVariables = System.Environment.GetEnvironmentVariables();
            // Copying, sorting and dumping every variable happens only at Verbose level, so other
            // levels skip that cost.
            if (Logging.LogLevel == LoggingLevel.Verbose)
            {
                Logging.LogVerbose(() => "EnvironmentConfigProvider Environment variables:");
                var nonTelrarioEnvKeys = new Dictionary<string, string>(allEnvironmentVariables.Count);
                foreach (var key in allEnvironmentVariables.Keys)
                {
                    nonTelrarioEnvKeys.Add((string)key, allEnvironmentVariables[key] as string);
                }
                foreach (var kvp in nonTelrarioEnvKeys.OrderBy(x => x.Key))
                {
                    // Values are masked by a substring test on the name, so "API_TOKEN" is logged
                    // as "API_TOKEN: *****".
                    Logging.LogVerbose(() => $"{kvp.Key}: {(IsSensitive(kvp.Key) ? "*****" : kvp.Value)}");
                }
            }

            foreach (var key in allEnvironmentVariables.Keys)
            {
                // The prefix test ignores case, so "telrario__agent__port" is also collected and
                // becomes "agent.port".
                if (!((string)key).StartsWith("TELRARIO__", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Ten is the length of "TELRARIO__". The rest is turned back into dotted
                // lower-case form, so "TELRARIO__AGENT__PORT" yields "agent.port", the reverse of
                // CreateEnvKey.
                var formattedKey = ((string)key).Substring(10, ((string)key).Length - (10)).Replace("__", ".")
                    .ToLowerInvariant();
                // The set drops duplicates, so keys already added by other providers, or two
                // variables whose names differ only in case, end up as one entry.
                configKeys.Add(formattedKey);
            }
        }

        private static bool IsSensitive(string key)
        {
            var upperKey = key.ToUpperInvariant();
            // A plain substring check, so "MONKEY_HOME" is also masked because it contains "KEY".
            return upperKey.Contains("KEY") || upperKey.Contains("SECRET") || upperKey.Contains("PASSWORD") || upperKey.Contains("TOKEN");
        }

        public void StartMonitoringForChanges()
        {
            // nothing to do
        }

        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
        }

        public void UpdateConfig(Serialization.SerializableDictionary<string, string> values)
        {
        }
        
        public int GetConfigVersion() => 0;
    }
}
