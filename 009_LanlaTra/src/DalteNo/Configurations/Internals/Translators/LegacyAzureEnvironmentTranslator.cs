/*
 * Maps a fixed set of settings to the single upper-cased environment variable name used by the
 * legacy Azure environment dialect. Unlike EnvironmentalTranslator, names are not built from the
 * key but looked up one by one, with a single underscore after the prefix, so a key missing from
 * the table yields nothing at all.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Internals.Translators
{
    public class LegacyAzureEnvironmentTranslator : ITranslator
    {
        public Internals.Models.KeyDialect Dialect => Internals.Models.KeyDialect.LegacyAzureEnvironment;

        /// <summary>
        /// Values are written in mixed case but are used only after upper-casing, so their casing
        /// here has no effect on the result. Some values, such as the finding-header one, keep
        /// their dots.
        /// </summary>
        private static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
        {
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
        /// Yields one environment variable name for a mapped key, e.g. "api.url" gives
        /// "TELRARIO_TEAMSERVERURL"; unmapped keys yield nothing.
        /// </summary>
        public IEnumerable<string> TranslateKey(string originalKey)
        {
            // Exact, case-sensitive match on the dotted key, so "API.URL" finds nothing.
            if (Keys.TryGetValue(originalKey, out string result))
            {
                // Upper-casing uses the invariant culture, so "TELRARIO_Assess.Log.HeaderFindings"
                // becomes "TELRARIO_ASSESS.LOG.HEADERFINDINGS" whatever the machine locale.
                yield return result.ToUpperInvariant();
            }
            yield break;
        }
    }
}
