/*
 * Collects the string key names used to look up configuration values, grouped by area in nested
 * static classes. AllKeys is assembled from the named constants, from literal keys that have no
 * constant, and then from every entry of SensorSettingsThatCanBeUpdated, which Concat appends to
 * the end. The result is one flat array of the core, sensor and TeamServer keys.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Utilities;

namespace DalteNo.Config
{
    public static class ConfigConstants
    {
        /// <summary>
        /// Protected Dpaconfiguration section
        /// </summary>
        public const string CONFIG_PROTECTED_SECTION = "DotnetAgent.Protected";

        #region AppSettings

        /// <summary>
        /// SensorSettingsThatCanBeUpdated must stay declared above AllKeys. Static field
        /// initializers run in textual order, so moving the set below would hand Concat a null set
        /// and make type initialization throw.
        /// </summary>
        public static class AppSettings
        {
            public static class TelrarioSvc
            {
                /// <summary>
                /// Each TelrarioSvc key is also listed near the front of AllKeys, right after the
                /// logging key.
                /// </summary>
                public const string AUTOUPDATE_BEHAVIOR = "AutoUpdateBehavior";
                public const string SERVERNAME = "ServerName";
                public const string SHOULD_ANALYZE_FILES = "AnalyzeFiles";
            }

            public static class Logging
            {
                public const string LOGLEVEL = "LogLevel";
            }

            public static class Sensors
            {
                /// <summary>
                /// Both list keys appear together in AllKeys, between the app keys and the
                /// TeamServer keys.
                /// </summary>
                public const string APP_POOL_WHITELIST = "ProcessWhitelist";
                public const string APP_POOL_BLACKLIST = "ProcessBlacklist";
            }

            public static class TmServer
            {
                public const string API_KEY = "TeamServerApiKey";
                public const string SERVICE_KEY = "TeamServerServiceKey";
                /// <summary>
                /// URL, API_KEY, SERVICE_KEY and PROXY_AUTH all feed AllKeys, ahead of the
                /// TeamServer and proxy keys that are written there as literals.
                /// </summary>
                public const string URL = "TeamServerUrl";
                public const string PROXY_AUTH = "ProxyAuth";
            }

            /// <summary>
            /// The appSettings keys the sensor config reads; a change to one of them raises the
            /// sensor config version.
            /// </summary>
            public static readonly HashSet<string> SensorSettingsThatCanBeUpdated = new HashSet<string>
            {
                "OverrideExistingProfiler", "Clr2Enabled", "RouteDiscoveryEnabled", "ForceAssessmentMode", "ForceDefendMode",
                "ResponseUrlWhitelistRegex", "SamplingEnabled", "SamplingBaseline", "SamplingFrequency", "SamplingWindow",
                "CacheStackTraces", "CollectPerformanceData", "ShouldLogMethodSignatures", "ShouldLogModifiedIL",
                "ShouldLogTagRanges", "EnableInstrumentationOptimizations", "DetectPotentialSecurityControls",
                "DisableJitInlining", "StackTraceConfig", "AssessEventDetail", "ThreadAnalysis"
            };

            /// <summary>
            /// Every appSettings key the core, sensor, exclusion and TeamServer configs read.
            /// </summary>
            public static readonly string[] AllKeys = new[]
            {
                Logging.LOGLEVEL, TelrarioSvc.AUTOUPDATE_BEHAVIOR, TelrarioSvc.SERVERNAME, TelrarioSvc.SHOULD_ANALYZE_FILES,
                "ServerTags", "ServerEnvironment", "FindingCachePurgeInterval", "FindingCacheRetainTime", "BenchmarkLog",
                "LogDetailedFindings", "EncryptProtectedSettings", "LogDvnrReport", "MaxBufferPoolSize", "MaxBufferSize",
                "ProfilerChainingEnabled", "RestartIISOnConfigChange", "Telrario.AppVersion", "Telrario.AppGroup",
                Sensors.APP_POOL_WHITELIST, Sensors.APP_POOL_BLACKLIST,
                TmServer.URL, TmServer.API_KEY, TmServer.SERVICE_KEY, TmServer.PROXY_AUTH, "ShouldConnectToTeamServer",
                "TeamServerValidateCert", "TeamServerUserName", "ProxyAddress", "ProxyUser", "ProxyPass", "TlsVersion"
            }.Concat(SensorSettingsThatCanBeUpdated).ToArray();
        }
        #endregion AppSettings
    }
}
