using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using DalteNo.CommonConfig;
using DalteNo.CommonConfig.Serialization;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.CommonConfig.Providers
{
    /// <summary>
    /// Provides configuration values read from the legacy environment variables used by Azure-hosted apps.
    /// Each supported setting name is mapped to its older environment variable name.
    /// </summary>
    public class LegacyAzureEnvConfigProvider : IConfigProvider
    {
        /// <summary>
        /// The only source of values. Reads go through this interface rather than
        /// System.Environment, so tests can supply their own variables.
        /// </summary>
        private IEnvironment environment;

        /// <summary>
        /// Only names listed here are served. Lookups are exact and case-sensitive because the
        /// dictionary uses the default comparer.
        /// </summary>
        private static Dictionary<string, string> NameMap = new Dictionary<string, string>
        {
            // environment variable map from new name to old name
            { "api.user_name", "TELRARIO_TeamServerUserName" },
            { "api.service_key", "TELRARIO_TeamServerServiceKey" },
            { "api.api_key", "TELRARIO_TeamServerApiKey" },
            { "api.url", "TELRARIO_TeamServerUrl" },
            { "agent.logger.level", "TELRARIO_LogLevel" },
            { "agent.dotnet.secret.log_detailed_findings", "TELRARIO_LogDetailedFindings" },
            { "agent.dotnet.debug.log_method_sigs", "TELRARIO_ShouldLogMethodSignatures" },
            { "agent.dotnet.debug.log_modified_il", "TELRARIO_ShouldLogModifiedIL" },
            { "assess.stacktraces", "TELRARIO_StackTraceConfig" },
            { "assess.cache.enable_stacktrace_cache", "TELRARIO_CacheStackTraces" },
            { "agent.dotnet.thread_analysis", "TELRARIO_ThreadAnalysis" },
            { "agent.dotnet.web_module_whitelist", "TELRARIO_ResponseUrlWhitelistRegex" },
            { "agent.dotnet.enable_instrumentation_optimizations", "TELRARIO_EnableInstrumentationOptimizations" },
            { "server.name", "TELRARIO_ServerName" },
            { "server.tags", "TELRARIO_ServerTags" },
            { "server.environment", "TELRARIO_ServerEnvironment" },
            { "application.version", "TELRARIO_AppVersion" },
            { "application.group", "TELRARIO_AppGroup" },
            { "application.name", "TELRARIO_AppName" },
            { "application.tags", "TELRARIO_AppTags" },
            { "inventory.tags", "TELRARIO_LibraryTags" },
            { "assess.tags", "TELRARIO_FindingTags" },
            { "agent.dotnet.secret.should_connect", "TELRARIO_ShouldConnectToTeamServer" },
            { "assess.enable", "TELRARIO_ForceAssessmentMode" },
            { "protect.enable", "TELRARIO_ForceProtectMode" },
            { "agent.dotnet.secret.finding_header", "TELRARIO_Assess.Log.HeaderFindings" },
        };

        /// <summary>
        /// The environment is queried on every GetValue call, not cached, so later changes to the
        /// variables are visible.
        /// </summary>
        public LegacyAzureEnvConfigProvider(IEnvironment environment)
        {
            this.environment = environment;
        }

        /// <summary>
        /// This config provider never publishes events, so ConfigChanged will never be raised.
        /// </summary>
        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        /// <summary>
        /// Provide list of supported environment variables
        /// </summary>
        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            // This advertises every mapped name whether or not its environment variable is
            // actually set.
            foreach (var key in NameMap.Keys)
            {
                configKeys.Add(key);
            }
        }

        /// <summary>
        /// Gets value of supported envar, if it is present and not empty
        /// </summary>
        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            // A name not in the map yields null here, and that short-circuits to "not found"
            // without touching the environment.
            string envarName = GetEnvVarForName(name);
            if (string.IsNullOrEmpty(envarName))
            {
                value = null;
                return false;
            }
            var envVariable = environment.GetEnvironmentVariable(envarName);
            // An empty variable counts as unset, so it cannot override values from lower-priority
            // providers.
            if (string.IsNullOrEmpty(envVariable))
            {
                value = null;
                return false;
            }
            value = envVariable;
            return true;
        }

        /// <summary>
        /// Returns null for unmapped names. Callers treat null the same as an empty name.
        /// </summary>
        private string GetEnvVarForName(string name)
        {
            if (NameMap.ContainsKey(name))
            {
                return NameMap[name];
            }
            return null;
        }

        #region Unsupported methods
        /// <summary>
        /// This config provider never publishes events, so StartMonitoringForChanges doesn't need to do anything.
        /// </summary>
        public void StartMonitoringForChanges()
        {
        }

        /// <summary>
        /// This config provider never publishes events, so CheckForServerConfigChanges doesn't need to do anything.
        /// </summary>
        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
        }

        /// <summary>
        /// This config provider never publishes events, so CheckForAppConfigChanges doesn't need to do anything.
        /// </summary>
        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
        }

        /// <summary>
        /// This config provider never publishes events, so UpdateConfig doesn't need to do anything.
        /// </summary>
        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
        }

        /// <summary>
        /// Does not use remote config (does not contact T.S.), so always return 0 here.
        /// </summary>
        /// <returns>0 - always</returns>
        public int GetConfigVersion()
        {
            // The version is always 0 because values come only from the environment and no remote
            // config is applied.
            return 0;
        }
        #endregion
    }
}
