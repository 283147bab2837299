/*
 * Pairs each dotted config key with the flat setting name used by the legacy config format, in one
 * static dictionary indexed by the dotted key. Ten of its api.* entries also appear in
 * ChangedKeyMap, but api.proxy.enable appears only there, so it has a former dotted name and no
 * legacy flat name.
 */
using System.Collections.Generic;

namespace DalteNo.CommonConfig.Constants
{
    // These keys are used to read and write legacy config.
    public static class LegacyKeyMapping
    {
        /// <summary>
        /// readonly fixes only the field, not the contents: any caller can add or remove entries,
        /// and every user of the map sees the change. Lookup runs from dotted key to legacy name
        /// with ordinal, case-sensitive matching; going the other way, say from ProxyAddress back
        /// to api.proxy.url, needs a scan of the values. The initializer calls Add for each pair,
        /// so a repeated key would throw during type initialization. The map only renames keys and
        /// does nothing to the values.
        /// </summary>
        public static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            {"api.api_key", "TeamServerApiKey"},
            {"api.service_key", "TeamServerServiceKey"},
            {"api.url", "TeamServerUrl"},
            {"api.user_name", "TeamServerUserName"},
            {"api.certificate.ignore_cert_errors", "TeamServerValidateCert"},
            {"api.proxy.user", "ProxyUser"},
            {"api.proxy.pass", "ProxyPass"},
            {"api.proxy.url", "ProxyAddress"},
            {"api.proxy.auth_type", "ProxyAuth"},
            {"api.tls_versions", "TlsVersion"},
            {"agent.analyze_files_on_startup", "AnalyzeFiles"},
            {"agent.auto_update.checks", "AutoUpdateBehavior"},
            {"agent.route_coverage.enable", "RouteDiscoveryEnabled"},
            {"agent.logger.level", "LogLevel"},
            {"agent.logger.log_tag_ranges", "ShouldLogTagRanges"},
            {"assess.sampling.enable", "SamplingEnabled"},
            {"assess.sampling.baseline", "SamplingBaseline"},
            {"assess.sampling.request_frequency", "SamplingFrequency"},
            {"assess.sampling.window_ms", "SamplingWindow"},
            {"assess.cache.enable_stacktrace_cache", "CacheStackTraces"},
            {"assess.cache.vulnerability_cache_retain_ms", "FindingCacheRetainTime"},
            {"assess.cache.vulnerability_cache_purge_ms", "FindingCachePurgeInterval"},
            {"assess.event_detail", "AssessEventDetail"},
            {"assess.enable_control_detection", "DetectPotentialSecurityControls"},
            {"application.version", "Telrario.AppVersion"},
            {"application.group", "Telrario.AppGroup"},
            {"server.name", "ServerName"},
            {"server.environment", "ServerEnvironment"},
            {"server.tags", "ServerTags"},
            {"agent.dotnet.enable_chaining", "ProfilerChainingEnabled"},
            {"agent.dotnet.enable_clr2_analysis", "Clr2Enabled"},
            {"agent.dotnet.enable_dvnr", "LogDvnrReport"},
            {"agent.dotnet.enable_instrumentation_optimizations", "EnableInstrumentationOptimizations"},
            {"agent.dotnet.enable_jit_inlining", "DisableJitInlining"},
            {"agent.dotnet.skip_profiler_check", "OverrideExistingProfiler"},
            {"agent.dotnet.restart_iis_on_config_change", "RestartIISOnConfigChange"},
            {"agent.dotnet.thread_analysis", "ThreadAnalysis"},
            {"agent.dotnet.web_module_whitelist", "ResponseUrlWhitelistRegex"},
            {"agent.dotnet.secret.should_connect", "ShouldConnectToTeamServer"},
            {"assess.enable", "ForceAssessmentMode"},
            {"protect.enable", "ForceProtectMode"},
            {"agent.dotnet.secret.log_benchmark", "BenchmarkLog"},
            {"agent.dotnet.secret.log_detailed_findings", "LogDetailedFindings"},
            {"agent.dotnet.debug.log_method_sigs", "ShouldLogMethodSignatures"},
            {"agent.dotnet.debug.log_modified_il", "ShouldLogModifiedIL"},
        };
    }
}
