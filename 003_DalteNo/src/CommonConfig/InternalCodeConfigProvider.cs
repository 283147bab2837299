/*
 * Supplies built-in default config values as strings, held in one in-memory dictionary that the
 * constructor builds once. The constructor picks native profiler library paths from the OS and
 * runtime, and fills in fixed defaults for polling intervals, sample counts, feature toggles and
 * buffer sizes. It then lets the caller's configValues replace or add entries. GetValue and
 * AddConfigKeysToSet only read that dictionary, so values never change after construction, and the
 * monitoring and update members do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.CommonConfig
{
    public class InternalCodeConfigProvider : IConfigProvider
    {
        public Dictionary<string, string> Values { get; private set; }

        public InternalCodeConfigProvider(string profilerDir, Dictionary<string, string> configValues)
        {
            // The defaults are Windows file names beside profilerDir; on Linux the 32-bit path
            // becomes null and the 64-bit path points to the .so file. On .NET Core, a "runtimes"
            // subfolder, when present, replaces both paths with its per-platform native paths,
            // again with no 32-bit path on Linux. Without that folder, the earlier paths stand and
            // only a warning is logged.
            string profiler32Path = Path.Combine(profilerDir, "TelrarioProfiler-32.dll");
            string profiler64Path = Path.Combine(profilerDir, "TelrarioProfiler-64.dll");
            if (RuntimeUtil.IsOsLinux())
            {
                profiler32Path = null;
                profiler64Path = Path.Combine(profilerDir, "TelrarioProfiler.so");
            }
            if (RuntimeUtil.IsNetCore())
            {
                string runtimes = Path.Combine(profilerDir, "runtimes");

                if (Directory.Exists(runtimes))
                {
                    profiler32Path = Path.Combine(runtimes, "win-x86\\native\\TelrarioProfiler.dll");
                    profiler64Path = Path.Combine(runtimes, "win-x64\\native\\TelrarioProfiler.dll");

                    if (RuntimeUtil.IsOsLinux())
                    {
                        profiler32Path = null;
                        profiler64Path = Path.Combine(runtimes, "linux-x64/native/TelrarioProfiler.so");
                    }
                }
                else
                {
                    Logging.LogWarning("Runtime detected to be CoreCLR, but no runtime directory exists, using fallback paths for profilers. This is informative only, no action is required.");
                }
            }
            
            Values = new Dictionary<string, string>();
            // On Linux the 32-bit entry is stored with a null value; GetValue still reports it as
            // found, and CachingConfigProvider.GetStringValue turns that null into an empty
            // string.
            Values["agent.dotnet.secret.profiler32_path"] = profiler32Path;
            Values["agent.dotnet.secret.profiler64_path"] = profiler64Path;

            Values["agent.dotnet.secret.instrumentation_container_class"] = "System.CannotUnloadAppDomainException";

            // Intervals are stored as millisecond strings:
            // TimeSpan.FromSeconds(30).TotalMilliseconds is 30000.0, which is cast to int and
            // written as "30000". The one-minute interval below becomes "60000".
            Values["agent.polling.app_activity_ms"] = ((int)TimeSpan.FromSeconds(30).TotalMilliseconds).ToString();
            Values["agent.polling.server_activity_ms"] = ((int)TimeSpan.FromSeconds(60).TotalMilliseconds).ToString();
            Values["agent.dotnet.secret.remote_status_interval_ms"] = ((int)TimeSpan.FromSeconds(5).TotalMilliseconds).ToString();
            Values["agent.dotnet.secret.potential_controls_interval_ms"] = ((int)TimeSpan.FromMinutes(1).TotalMilliseconds).ToString();
            Values["agent.dotnet.secret.library_activity_interval_ms"] = ((int)TimeSpan.FromSeconds(30).TotalMilliseconds).ToString();
            // bool.ToString() yields "False" or "True", and bool.Parse in
            // CachingConfigProvider.GetBoolValue accepts either case.
            Values["agent.dotnet.secret.is_unit_test_context"] = false.ToString();
            Values["protect.samples.probed"] = "50";
            Values["protect.samples.blocked"] = "25";
            Values["protect.samples.blocked_at_perimeter"] = "25";
            Values["protect.samples.exploited"] = "100";
            Values["agent.dotnet.secret.protect_cmdinjection_disablethreshold"] = false.ToString();
            Values["agent.dotnet.secret.protect_pathtraversal_disablethreshold"] = false.ToString();
            Values["agent.dotnet.secret.protect_sqlinjection_disablethreshold"] = false.ToString();
            Values["agent.dotnet.secret.protect_unsafefileupload_disablethreshold"] = false.ToString();
            Values["agent.dotnet.secret.protect_xss_disablethreshold"] = false.ToString();
            Values["api.certificate.ignore_cert_errors"] = "false";
            Values["assess.cache.enable_stacktrace_cache"] = true.ToString();
            Values["assess.enable_control_detection"] = false.ToString();
            Values["assess.enable_scan_headers"] = true.ToString();
            Values["assess.enable_scan_response"] = true.ToString();
            // The underscore digit grouping stays in the string; CachingConfigProvider.GetIntValue
            // removes underscores before int.Parse, so "300_000" reads as 300000. The
            // "agent.polling.app_activity_ms" entry assigned below replaces the earlier "30000"
            // with "30_000", which parses to the same number.
            Values["assess.cache.vulnerability_cache_retain_ms"] = "300_000";
            Values["assess.cache.vulnerability_cache_purge_ms"] = "30_000";
            Values["agent.polling.app_activity_ms"] = "30_000";
            Values["agent.route_coverage.enable"] = true.ToString();
            Values["agent.logger.log_tag_ranges"] = false.ToString();
            // "500_000_000" parses to 500000000, which is within int range, so GetIntValue does
            // not fall back to 0.
            Values["agent.dotnet.buffer_pool_size_max"] = "500_000_000";
            Values["agent.dotnet.buffer_size_max"] = "15_500_000";
            Values["inventory.inspect_database"] = true.ToString();
            Values["inventory.inspect_ldap"] = true.ToString();
            Values["inventory.inspect_web_calls"] = true.ToString();
            Values["agent.dotnet.secret.should_connect"] = true.ToString();
            Values["agent.dotnet.secret.log_benchmark"] = false.ToString();
            Values["agent.dotnet.secret.log_detailed_findings"] = false.ToString();
            Values["agent.dotnet.secret.finding_header"] = false.ToString();
            Values["agent.dotnet.secret.debug_delegate_workaround"] = false.ToString();
            Values["agent.dotnet.debug.log_method_sigs"] = false.ToString();
            Values["agent.dotnet.debug.log_modified_il"] = false.ToString();

            // Caller values are applied last, so each key in configValues overrides the matching
            // default or adds a new one, including null values. A null dictionary leaves the
            // defaults as they are.
            if (configValues != null)
            {
                foreach (var key in configValues.Keys)
                {
                    Values[key] = configValues[key];
                }
            }
        }

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            foreach (var key in Values.Keys)
            {
                configKeys.Add(key);
            }
        }

        /// <summary>
        /// Ignores features and appSettings. A key is found whenever it exists in Values, even if
        /// its stored value is null.
        /// </summary>
        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            if (Values.TryGetValue(name, out string stringValue))
            {
                value = stringValue;
                return true;
            }

            value = null;
            return false;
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
