/*
 * Maps unified keys to setting names of the legacy system configuration dialect through one fixed
 * table. It yields at most one name per key and nothing for keys the table lacks. Names are
 * returned exactly as stored, without the upper-casing the Azure translator applies. It reports
 * the same dialect as ApplicationSpecificConfigTranslator.
 */
using System.Collections.Generic;
using Models = DalteNo.Configurations.Models;

namespace DalteNo.Configurations.Translators
{
    public class LegacyServiceConfigTranslator : ITranslator
    {
        /// <summary>
        /// Keys are unique but values are not. agent.auto_update.checks and
        /// agent.auto_update.enable both give AutoUpdateBehavior, and api.proxy.url and
        /// api.proxy.enable both give ProxyAddress, so a name cannot be mapped back to a single
        /// key. Adding a key that is already present would make the static initializer throw on
        /// first use of the class. The default comparer is case-sensitive, so lookups must match
        /// the lower-case dotted keys exactly.
        /// </summary>
        static readonly Dictionary<string, string> LegacyAppServiceConfigDictionary =
            new Dictionary<string, string>
            {
                { "api.api_key",                                  "TeamServerApiKey" },
                { "api.service_key",                              "TeamServerServiceKey" },
                { "api.url",                                      "TeamServerUrl" },
                { "api.user_name",                                "TeamServerUserName" },
                { "api.certificate.ignore_cert_errors",           "TeamServerValidateCert" },
                { "api.proxy.user",                               "ProxyUser" },
                { "api.proxy.pass",                               "ProxyPass" },
                { "api.proxy.url",                                "ProxyAddress" },
                { "api.proxy.auth_type",                          "ProxyAuth" },

                { "api.tls_versions",                             "TlsVersion" },

                { "agent.analyze_files_on_startup",               "AnalyzeFiles" },
                { "agent.auto_update.checks",                     "AutoUpdateBehavior" },
                { "agent.route_coverage.enable",                  "RouteDiscoveryEnabled" },
                { "agent.logger.level",                           "LogLevel" },
                { "agent.logger.log_tag_ranges",                  "ShouldLogTagRanges" },

                { "assess.sampling.enable",                       "SamplingEnabled" },
                { "assess.sampling.baseline",                     "SamplingBaseline" },
                { "assess.sampling.request_frequency",            "SamplingFrequency" },
                { "assess.sampling.window_ms",                    "SamplingWindow" },
                { "assess.cache.enable_stacktrace_cache",         "CacheStackTraces" },
                { "assess.cache.vulnerability_cache_retain_ms",   "FindingCacheRetainTime" },
                { "assess.cache.vulnerability_cache_purge_ms",    "FindingCachePurgeInterval" },
                { "assess.event_detail",                          "AssessEventDetail" },
                { "assess.enable_control_detection",              "DetectPotentialSecurityControls" },

                { "application.version",                          "Telrario.AppVersion" },
                { "application.group",                            "Telrario.AppGroup" },

                { "server.name",                                  "ServerName" },
                { "server.environment",                           "ServerEnvironment" },
                { "server.tags",                                  "ServerTags" },

                { "agent.dotnet.app_pool_blacklist",              "ProcessBlacklist" },
                { "agent.dotnet.app_pool_whitelist",              "ProcessWhitelist" },
                { "agent.dotnet.enable_chaining",                 "ProfilerChainingEnabled" },
                { "agent.dotnet.enable_clr2_analysis",            "Clr2Enabled" },
                { "agent.dotnet.enable_dvnr",                     "LogDvnrReport" },
                { "agent.dotnet.enable_instrumentation_optimizations",  "EnableInstrumentationOptimizations" },
                { "agent.dotnet.enable_jit_inlining",             "DisableJitInlining" },
                { "agent.dotnet.skip_profiler_check",             "OverrideExistingProfiler" },
                { "agent.dotnet.restart_iis_on_config_change",    "RestartIISOnConfigChange" },
                { "agent.dotnet.thread_analysis",                 "ThreadAnalysis" },
                { "agent.dotnet.web_module_whitelist",            "ResponseUrlWhitelistRegex" },
                { "agent.dotnet.secret.should_connect",           "ShouldConnectToTeamServer" },

                { "assess.enable",                                "ForceAssessmentMode" },
                { "protect.enable",                               "ForceProtectMode" },

                { "agent.dotnet.secret.log_benchmark",            "BenchmarkLog" },
                { "agent.dotnet.secret.log_detailed_findings",    "LogDetailedFindings" },
                { "agent.dotnet.debug.log_method_sigs",           "ShouldLogMethodSignatures" },
                { "agent.dotnet.debug.log_modified_il",           "ShouldLogModifiedIL" },

                { "agent.auto_update.enable",                     "AutoUpdateBehavior" },
                { "api.proxy.enable",                             "ProxyAddress" },
            };

        /// <summary>
        /// ApplicationSpecificConfigTranslator reports this same dialect, and for
        /// application.version and application.group both translators yield the identical names
        /// Telrario.AppVersion and Telrario.AppGroup.
        /// </summary>
        public Models.KeyDialect Dialect
        {
            get { return Models.KeyDialect.LegacySystemConfiguration; }
        }

        /// <summary>
        /// The body runs only when the result is enumerated, so a null key throws
        /// ArgumentNullException from TryGetValue then, not at the call.
        /// </summary>
        public IEnumerable<string> TranslateKey(string originalKey)
        {
            string value;
            // For example, api.url yields TeamServerUrl, while API.URL or an unlisted key yields
            // an empty sequence.
            if (LegacyAppServiceConfigDictionary.TryGetValue(originalKey, out value))
            {
                // No second name is ever yielded, not even for keys that have moved, since the
                // changed-key map is not consulted here.
                yield return value;
            }
        }
    }
}
