using DalteNo.CommonConfig;
using DalteNo.Wrappers;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages.AppCreate;

#nullable enable

namespace DalteNo.CommonConfig
{
    /// <summary>
    /// Reads config keys from the EnvironmentVariables in the form TELRARIO__KEY__NAME, such as TELRARIO__DOTNET__SECRET__SHOULD_CONNECT
    /// </summary>
    public class EnvironmentConfigProvider : IConfigProvider
    {
        private readonly IEnvironment _environment;

        public event EventHandler<ConfigValuesChangedEventArgs>? ConfigChanged;

        public EnvironmentConfigProvider(IEnvironment environment)
        {
            _environment = environment;
        }

        /// <summary>
        /// An empty variable counts as unset. Only then is the moved key name from ChangedKeyMap
        /// tried.
        /// </summary>
        public bool GetValue(string name, out object? value, Features? features = null, AppCreationSettings? appSettings = null)
        {
            var key = CreateEnvKey(name);
            var envValue = _environment.GetEnvironmentVariable(key);
            if (!string.IsNullOrEmpty(envValue))
            {
                value = envValue;
                return true;
            }

            // check to see if the key has moved
            if (ChangedKeyMap.HasKeyMoved(name, out string newKey))
            {
                var newKeyEnv = CreateEnvKey(newKey);
                envValue = _environment.GetEnvironmentVariable(newKeyEnv);
                if (!string.IsNullOrEmpty(envValue))
                {
                    value = envValue;
                    return true;
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Example: "agent.dotnet.secret.should_connect" -&gt;
        /// "TELRARIO__AGENT__DOTNET__SECRET__SHOULD_CONNECT". Single underscores stay as they are.
        /// </summary>
        public static string CreateEnvKey(string name)
        {
            return "TELRARIO__" + name.Replace(".", "__").ToUpperInvariant();
        }

        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            // Reads the real process environment directly, not the injected IEnvironment used by
            // GetValue.
            IDictionary environmentVars = System.Environment.GetEnvironmentVariables();
            if (Logging.LogLevel == LoggingLevel.Verbose)
            {
                Logging.LogVerbose("EnvironmentConfigProvider Environment variables:");
                Dictionary<string, string?> logValues = new Dictionary<string, string?>(environmentVars.Count);
                foreach (string? key in environmentVars.Keys)
                {
                    logValues.Add(key, environmentVars[key] as string);
                }

                // log them in alpha order to make it easier to find something
                foreach (var logValue in logValues.OrderBy(kv => kv.Key))
                {
                    Logging.LogVerbose(logValue.Key);
                }
            }

            foreach (string? key in environmentVars.Keys)
            {
                // The prefix is matched case-insensitively. Each "__" maps back to a dot, e.g.
                // "TELRARIO__API__URL" -> "api.url".
                if (key.StartsWith("TELRARIO__", StringComparison.OrdinalIgnoreCase))
                {
                    // 10 is the prefix length, so the remainder runs to the end of the name.
                    string actualKey = key.Substring(10 /* "TELRARIO__".Length */, key.Length - 10 /* "TELRARIO__".Length */);
                    actualKey = actualKey.Replace("__", ".").ToLowerInvariant();
                    configKeys.Add(actualKey);
                }
            }
        }

        public void StartMonitoringForChanges()
        {
            // not applicable for this config provider
        }

        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
            // not applicable for this config provider
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
            // not applicable for this config provider
        }

        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
            // not applicable for this config provider
        }

        public int GetConfigVersion()
        {
            // not applicable for this config provider
            return 0;
        }
    }
}
