using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations.Internals.Translators;

namespace DalteNo.Configurations.Translators
{
    /// <summary>
    /// Provides the translations from agent 3.x config keys to the equivalent Agent Code 2.x style config keys.
    /// </summary>
    public class LegacyConfigTranslator : ITranslator
    {
        /// <summary>
        /// Shares the LegacyAppConfig dialect with LegacyAppConfigTranslator.
        /// </summary>
        public Internals.Models.KeyDialect Dialect => Internals.Models.KeyDialect.LegacyAppConfig;

        /// <summary>
        /// Several modern keys map to the same legacy name, for example both auto_update keys map
        /// to "AutoUpdateBehavior" and both proxy url and enable map to "ProxyAddress", so the
        /// translation is not reversible.
        /// </summary>
        private static readonly Dictionary<string, string> NewNameToLegacyMap = new Dictionary<string, string>()
        {
            { "api.api_key", "TeamServerApiKey" },
            { "api.service_key", "TeamServerServiceKey" },
            { "api.url", "TeamServerUrl" },
            { "api.user_name", "TeamServerUserName" },
            { "api.certificate.ignore_cert_errors", "TeamServerValidateCert" },
            { "api.proxy.user", "ProxyUser" },
            { "api.proxy.pass", "ProxyPass" },
            { "api.proxy.url", "ProxyAddress" },
            { "api.proxy.auth_type", "ProxyAuth" },
            { "api.tls_versions", "TlsVersion" },

            { "agent.analyze_files_on_startup", "AnalyzeFiles" },
            { "agent.auto_update.checks", "AutoUpdateBehavior" },
            { "agent.route_coverage.enable", "RouteDiscoveryEnabled" },
            { "agent.logger.level", "LogLevel" },
            { "agent.logger.log_tag_ranges", "ShouldLogTagRanges" },

            { "assess.sampling.enable", "SamplingEnabled" },
            { "assess.sampling.baseline", "SamplingBaseline" },
            { "assess.sampling.request_frequency", "SamplingFrequency" },
            { "assess.sampling.window_ms", "SamplingWindow" },
            { "assess.cache.enable_stacktrace_cache", "CacheStackTraces" },
            { "assess.cache.vulnerability_cache_retain_ms", "FindingCacheRetainTime" },
            { "assess.cache.vulnerability_cache_purge_ms", "FindingCachePurgeInterval" },

            { "assess.event_detail", "AssessEventDetail" },
            { "assess.enable_control_detection", "DetectPotentialSecurityControls" },

            { "application.version", "Telrario.AppVersion" },
            { "application.group", "Telrario.AppGroup" },

            { "server.name", "ServerName" },
            { "server.environment", "ServerEnvironment" },
            { "server.tags", "ServerTags" },

            { "agent.dotnet.app_pool_blacklist", "ProcessBlacklist" },
            { "agent.dotnet.app_pool_whitelist", "ProcessWhitelist" },
            { "agent.dotnet.enable_chaining", "ProfilerChainingEnabled" },
            { "agent.dotnet.enable_clr2_analysis", "Clr2Enabled" },
            { "agent.dotnet.enable_dvnr", "LogDvnrReport" },
            { "agent.dotnet.enable_instrumentation_optimizations", "EnableInstrumentationOptimizations" },
            { "agent.dotnet.enable_jit_inlining", "DisableJitInlining" },
            { "agent.dotnet.skip_profiler_check", "OverrideExistingProfiler" },
            { "agent.dotnet.restart_iis_on_config_change", "RestartIISOnConfigChange" },
            { "agent.dotnet.thread_analysis", "ThreadAnalysis" },
            { "agent.dotnet.web_module_whitelist", "ResponseUrlWhitelistRegex" },
            { "agent.dotnet.secret.should_connect", "ShouldConnectToTeamServer" },

            { "assess.enable", "ForceAssessmentMode" },

            { "protect.enable", "ForceProtectMode" },

            { "agent.dotnet.secret.log_benchmark", "BenchmarkLog" },
            { "agent.dotnet.secret.log_detailed_findings", "LogDetailedFindings" },
            { "agent.dotnet.debug.log_method_sigs", "ShouldLogMethodSignatures" },
            { "agent.dotnet.debug.log_modified_il", "ShouldLogModifiedIL" },
            { "agent.auto_update.enable",                   "AutoUpdateBehavior"},
            { "api.proxy.enable",                      "ProxyAddress" },
         };

        /// <summary>
        /// Translates keys the <see cref="Dialect">dialect</see> that this provider can translate
        /// into equivalent keys that the next provider can use.
        ///
        /// Since this translator is at the presentation layer for a few keys from the config.yaml file, 
        /// it also returns a new mapping of the keys that should be used if they are set in the config.yaml.
        /// This ensures that all current config.yaml keys will work as expected by downstream Providers, 
        /// because it appoints the new internal keys and translates the older key names to those for downstream providers.
        /// 
        /// </summary>
        /// <param name="originalKey"></param>
        /// <returns></returns>
        public IEnumerable<string> TranslateKey(string originalKey)
        {
            // Yields at most one legacy name; unknown keys yield nothing.
            if (LegacyConfigTranslator.NewNameToLegacyMap.TryGetValue(originalKey, out var newKey))
            {
                yield return newKey;
            }
        }
    }
}
