/*
 * Resolves config keys from environment variables by turning dotted key names into upper-case
 * TELRARIO__-prefixed names. When a key has nothing set, GetValue retries under the new name that
 * ChangedKeyMap reports for it. AddConfigKeysToSet runs the mapping backwards, turning each
 * TELRARIO__ variable into a lower-case dotted key, and lists all variables when logging is
 * verbose. GetValue reads through the injected IEnvironment, while key discovery reads
 * System.Environment directly. The change members are no-ops and the version is always 0.
 */
using System;
using System.Collections.Generic;
using DalteNo.Wrappers;
using DalteNo.CommonConfig.Constants;
using DalteNo.Logs;
using System.Linq;
using DalteNo.TeamServerMessages;

namespace DalteNo.CommonConfig.Providers
{
    /// <summary>
    /// Provides values for config keys set as environment variables.
    /// </summary>
    public class EnvironmentConfigProvider : IConfigProvider
    {
        /// <summary>
        /// Assigned once in the constructor; it is the only source GetValue reads from.
        /// </summary>
        private readonly IEnvironment _environment;

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        public EnvironmentConfigProvider(IEnvironment environment)
        {
            _environment = environment;
        }
        
        /// <summary>
        /// Returns the config value for the given name if it's set as an environment variable.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="features"></param>
        /// <param name="appSettings"></param>
        /// <returns></returns>
        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
           
                // Example: "agent.logger.level" becomes "TELRARIO__AGENT__LOGGER__LEVEL".
                var key = CreateEnvKey(name);

                // An empty value is treated the same as an unset variable by the check below.
                var result = _environment.GetEnvironmentVariable(key);

                if (!string.IsNullOrEmpty(result))
                {
                    value = result;
                    return true;
                }

                // The moved-key name is only tried when the original name yields nothing, so the
                // old name wins when both are set.
                if (ChangedKeyMap.HasKeyMoved(name, out var newKeyName))
                {
                    var newKey = CreateEnvKey(newKeyName);
                    result = _environment.GetEnvironmentVariable(newKey);
                    if (!string.IsNullOrEmpty(result))
                    {
                        value = result;
                        return true;
                    }
                }

                value = null;
                return false;
        }

        public static string CreateEnvKey(string name)
        {
            // ToUpperInvariant keeps the mapping culture-independent; single underscores pass
            // through unchanged, so "a.b_c" becomes "TELRARIO__A__B_C".
            var envKey = "TELRARIO__" + name.Replace(".", "__").ToUpperInvariant();
            return envKey;
        }

        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            // Reads the real process environment rather than _environment, so a substituted
            // IEnvironment does not change which keys are discovered.
            var environmentVariables = System.Environment.GetEnvironmentVariables();

            // The sorted copy is only built when verbose logging is on.
            if (Logging.LogLevel == LoggingLevel.Verbose)
            {
                Logging.LogVerbose(() => "EnvironmentConfigProvider Environment variables:");
                // Copied into a dictionary so the variables can be ordered by name; "as string"
                // turns any non-string value into null.
                var environmentVariablesDict = new Dictionary<string, string>(environmentVariables.Count);
                foreach (string key in environmentVariables.Keys)
                {
                    environmentVariablesDict.Add(key, environmentVariables[key] as string);
                }
                foreach (var kvp in environmentVariablesDict.OrderBy(ot => ot.Key))
                {
                    // Each variable is logged with its value.
                    Logging.LogVerbose(() => kvp.Key + ": " + kvp.Value);
                }
            }
            
            foreach (var environmentVariableKey in environmentVariables.Keys)
            {
                var key = environmentVariableKey.ToString();
                if (key.StartsWith("TELRARIO__", StringComparison.OrdinalIgnoreCase))
                {
                    // Reverses CreateEnvKey: 10 is the length of "TELRARIO__", and
                    // "TELRARIO__AGENT__LOGGER__LEVEL" yields "agent.logger.level"; the prefix
                    // match ignores case.
                    var adjustedKey = key.Substring(10, key.Length - 10).Replace("__", ".").ToLowerInvariant();
                    // The HashSet ignores keys already contributed by other providers.
                    configKeys.Add(adjustedKey);
                }
            }
        }

        /// <summary>
        /// Env vars can't change
        /// </summary>
        public void StartMonitoringForChanges()
        {
            // no-op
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

        public int GetConfigVersion()
        {
            // Environment variables are not monitored, so the version stays 0.
            return 0;
        }
    }
}
