/*
 * Supplies configuration values by translating dotted config keys into a fixed set of environment
 * variable names and reading those variables through the injected IEnvironment. GetValue first
 * looks the key up in the static map, then reads the variable, and reports a match only when both
 * the mapping and a non-empty value exist; the value is returned as the raw string.
 * AddConfigKeysToSet advertises every mapped key. The change-tracking members do no work, and
 * ConfigChanged is not raised by this class, so each GetValue call reads the environment afresh.
 */
using System;
using System.Collections.Generic;
using DalteNo.Wrappers;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.CommonConfig
{
    public class LegacyAzureEnvConfigProvider : IConfigProvider
    {
        /// <summary>
        /// Set once in the constructor; GetValue reads variables through it only for keys found in
        /// the map.
        /// </summary>
        private IEnvironment _environnment;

        /// <summary>
        /// Static and shared by all instances. Keys missing here are unknown to this provider, so
        /// GetValue returns false for them without reading the environment. Lookups are
        /// case-sensitive because the default string comparer is used.
        /// </summary>
        private static Dictionary<string, string> _keyToEnvVariableMap = new Dictionary<string, string>()
        {
            {"api.user_name", "TELRARIO_TeamServerUserName"},
            {"api.service_key", "TELRARIO_TeamServerServiceKey"},
            {"api.api_key", "TELRARIO_TeamServerApiKey"},
            {"api.url", "TELRARIO_TeamServerUrl"},
            {"agent.logger.level", "TELRARIO_LogLevel"},
            {"agent.dotnet.secret.log_detailed_findings", "TELRARIO_LogDetailedFindings"},
            {"agent.dotnet.debug.log_method_sigs", "TELRARIO_ShouldLogMethodSignatures"},
            {"agent.dotnet.debug.log_modified_il", "TELRARIO_ShouldLogModifiedIL"},
            {"assess.stacktraces", "TELRARIO_StackTraceConfig"},
            {"assess.cache.enable_stacktrace_cache", "TELRARIO_CacheStackTraces"},
            {"agent.dotnet.thread_analysis", "TELRARIO_ThreadAnalysis"},
            {"agent.dotnet.web_module_whitelist", "TELRARIO_ResponseUrlWhitelistRegex"},
            {"agent.dotnet.enable_instrumentation_optimizations", "TELRARIO_EnableInstrumentationOptimizations"},
            {"server.name", "TELRARIO_ServerName"},
            {"server.tags", "TELRARIO_ServerTags"},
            {"server.environment", "TELRARIO_ServerEnvironment"},
            {"application.version", "TELRARIO_AppVersion"},
            {"application.group", "TELRARIO_AppGroup"},
            {"application.name", "TELRARIO_AppName"},
            {"application.tags", "TELRARIO_AppTags"},
            {"inventory.tags", "TELRARIO_LibraryTags"},
            {"assess.tags", "TELRARIO_FindingTags"},
            {"agent.dotnet.secret.should_connect", "TELRARIO_ShouldConnectToTeamServer"},
            {"assess.enable", "TELRARIO_ForceAssessmentMode"},
            {"protect.enable", "TELRARIO_ForceProtectMode"},
            {"agent.dotnet.secret.finding_header", "TELRARIO_Assess.Log.HeaderFindings"},
        };


        public LegacyAzureEnvConfigProvider(IEnvironment environment)
        {
            _environnment = environment;
        }

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        /// <summary>
        /// HashSet.Add ignores keys already present, so keys that other providers also add are not
        /// duplicated.
        /// </summary>
        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            foreach (var key in _keyToEnvVariableMap.Keys)
            {
                configKeys.Add(key);
            }
        }

        /// <summary>
        /// features and appSettings are not used here. For example, if TELRARIO_LogLevel holds
        /// "DEBUG", GetValue("agent.logger.level") returns true with value "DEBUG".
        /// </summary>
        public bool GetValue(string name, out object value, DalteNo.TeamServerMessages.Features features = null, AppCreationSettings appSettings = null)
        {
            var legacyEnvKey = MapKeyToLegacyEnvKey(name);
            // An unmapped key yields false with a null value.
            if (string.IsNullOrEmpty(legacyEnvKey))
            {
                value = null;
                return false;
            }

            var foundEnvValue = _environnment.GetEnvironmentVariable(legacyEnvKey);
            // An empty variable is treated like an unset one, so an empty string cannot be
            // supplied as a value through this provider.
            if (string.IsNullOrEmpty(foundEnvValue))
            {
                value = null;
                return false;
            }
            value = foundEnvValue;
            return true;
        }

        private string MapKeyToLegacyEnvKey(string name)
        {
            // Returns null for keys absent from the map. A null name makes ContainsKey throw
            // ArgumentNullException.
            if (_keyToEnvVariableMap.ContainsKey(name))
            {
                return _keyToEnvVariableMap[name];
            }

            return null;
        }

        public void StartMonitoringForChanges()
        {
            return;
        }

        public void CheckForServerConfigChanges(DalteNo.TeamServerMessages.Features currentFeatures, DalteNo.TeamServerMessages.Features newFeatures)
        {
            // do nothing.  These providers are checked at start of app.  It does not change after that.
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
            // do nothing.  These providers are checked at start of app.  It does not change after that.
        }

        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
            // this should never happen.  These values are not updated.
        }

        public int GetConfigVersion()
        {
            // Constant because these values are not updated after startup.
            return 0;
        }
    }
}
