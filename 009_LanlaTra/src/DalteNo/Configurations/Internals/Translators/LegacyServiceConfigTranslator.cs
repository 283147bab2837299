/*
 * Translates a dotted configuration key into the flat legacy name used by the SystemConfiguration
 * dialect, using one static lookup table. TranslateKey yields the mapped name for a known key and
 * an empty sequence otherwise, so a caller enumerating its result sees at most one entry. The
 * table is shared by every instance and is only read, and Dialect is fixed once the object is
 * built.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.Translators
{
    /// <summary>
    /// This is a translator for the legacy service configuration values.
    /// </summary>
    public class LegacyServiceConfigTranslator : ITranslator
    {
        /// <summary>
        /// Keys are matched with the default case-sensitive string comparer, so "API.URL" finds
        /// nothing. Values may repeat: "agent.auto_update.checks" and "agent.auto_update.enable"
        /// both map to "AutoUpdateBehavior". The initializer calls Add for each pair, so adding a
        /// key that is already present would throw while the type initializes and leave the class
        /// unusable.
        /// </summary>
        private static readonly Dictionary<string, string> ServiceProviderServiceConfigTable = new Dictionary<string, string>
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
            { "agent.dotnet.secret.log_detailed_findings", "LogDetailedFindings" },
            { "agent.dotnet.debug.log_method_sigs", "ShouldLogMethodSignatures" },
            { "agent.dotnet.debug.log_modified_il", "ShouldLogModifiedIL" },
            { "agent.auto_update.enable", "AutoUpdateBehavior" },
            { "api.proxy.enable", "ProxyAddress" },
        };

        /// <summary>
        /// Get-only with an initializer, so every instance reports SystemConfiguration and the
        /// value cannot change afterwards.
        /// </summary>
        public KeyDialect Dialect { get; } = KeyDialect.SystemConfiguration;

        /// <summary>
        /// Translation for the legacy service provider. Yields the legacy key when one is known, otherwise nothing.
        /// </summary>
        public IEnumerable<string> TranslateKey(string originalKey)
        {
            string result;
            // The method is an iterator, so this lookup runs only when the result is enumerated; a
            // null originalKey therefore throws ArgumentNullException from TryGetValue at
            // enumeration rather than at the call.
            if (ServiceProviderServiceConfigTable.TryGetValue(originalKey, out result))
            {
                // For example, "api.url" yields "TeamServerUrl" once and the sequence ends, while
                // "api.unknown" never reaches this line and yields nothing.
                yield return result;
            }
        }
    }
}
