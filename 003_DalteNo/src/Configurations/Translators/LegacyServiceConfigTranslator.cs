/*
 * Maps a dotted configuration key to the setting name used by the legacy service configuration,
 * and reports the legacy system configuration dialect for those names. Each lookup goes through a
 * fixed table and yields one name or none, and the name is returned exactly as it is stored, with
 * no change of case.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Models;

namespace DalteNo.Configurations.Translators
{
    /// <summary>
    /// Handles translating keys in dotted notation to the keys used by the service\agent yaml
    /// </summary>
    public class LegacyServiceConfigTranslator : ITranslator
    {
        /// <summary>
        /// Lookup uses the default case-sensitive comparer, and each pair is added in turn, so a
        /// repeated key would throw during type initialization. Several keys share a target:
        /// "agent.auto_update.checks" and "agent.auto_update.enable" both give
        /// "AutoUpdateBehavior", and "api.proxy.url" and "api.proxy.enable" both give
        /// "ProxyAddress". Because of this, a target name cannot be traced back to a single
        /// original key. Targets mix plain names with dotted ones such as "Telrario.AppGroup".
        /// </summary>
        private static readonly Dictionary<string, string> s_KeyMap =
            new Dictionary<string, string>
            {
                /* TeamServer keys */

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

                /* AgentConfiguration */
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
                
                /* AgentConfiguration.Secret */
                { "agent.dotnet.secret.should_connect", "ShouldConnectToTeamServer" },
                { "assess.enable", "ForceAssessmentMode" },
                { "protect.enable", "ForceProtectMode" },
                { "agent.dotnet.secret.log_benchmark", "BenchmarkLog" },
                { "agent.dotnet.secret.log_detailed_findings", "LogDetailedFindings" },

                /* AgentConfiguration.Debug */
                { "agent.dotnet.debug.log_method_sigs", "ShouldLogMethodSignatures" },
                { "agent.dotnet.debug.log_modified_il", "ShouldLogModifiedIL" },

                /* These are good examples of weird quirks with the config settings. If we don't add these here, they won't be recognized by the Service... */
                { "agent.auto_update.enable", "AutoUpdateBehavior" },
                { "api.proxy.enable", "ProxyAddress" },
            };

        /// <summary>
        /// Identifies the naming scheme that the names from TranslateKey follow.
        /// </summary>
        public KeyDialect Dialect => KeyDialect.LegacySystemConfiguration;

        /// <summary>
        /// Nothing is looked up until the sequence is enumerated, and a null key only throws at
        /// that point, from TryGetValue.
        /// </summary>
        public IEnumerable<string> TranslateKey(string originalKey)
        {
            // Unmapped keys, including ones that differ from a table key only in letter case,
            // produce an empty sequence rather than an error.
            if (s_KeyMap.TryGetValue(originalKey, out string namespacedKey))
            {
                // Unlike the legacy Azure names, the value is not upper-cased, so "api.url" yields
                // "TeamServerUrl" with its stored casing.
                yield return namespacedKey;
            }
        }
    }
}
