/*
 * Builds an in-memory table of default configuration values, stored as strings under dotted keys,
 * and serves it as a value source. The constructor fills every default and then calls the base
 * Initialize. AddSensorsSettings later adds the two profiler library paths, chosen from the
 * install directory, operating system and runtime. AddSettings copies caller-supplied entries over
 * the existing ones and raises a change notification. All lookups read the same dictionary, so a
 * later write replaces an earlier value for the same key.
 */
using DalteNo.Utilities;
using DalteNo.Logs;
using System;
using System.Collections.Generic;
using System.IO;

namespace DalteNo.Configurations.Internals.ValueSources
{
    public class InternalConfigValueSource : ValueSource
    {
        /// <summary>
        /// Single store shared by the constructor, AddSensorsSettings, AddSettings and TryGetValue;
        /// the Values property returns this same instance, so code that edits it directly changes
        /// lookups without calling OnSourceChanged.
        /// </summary>
        readonly Dictionary<string, string> values;
        public Dictionary<string, string> Values => values;

        readonly IRuntimeUtil _runtimeUtil;
        readonly ITelrarioDirectoryProvider _directoryProvider;

        public InternalConfigValueSource(IRuntimeUtil runtimeUtil, ITelrarioDirectoryProvider directoryProvider)
        {
            _runtimeUtil = runtimeUtil;
            _directoryProvider = directoryProvider;

            values = new Dictionary<string, string>();

            values["server.name"] = System.Environment.MachineName;
            values["agent.dotnet.secret.instrumentation_container_class"] = "System.CannotUnloadAppDomainException";

            // Durations are kept as whole milliseconds in decimal text, for example 30 seconds
            // becomes "30000"; the int cast drops any fractional part.
            values["agent.polling.app_activity_ms"] = ((int)TimeSpan.FromSeconds(30).TotalMilliseconds).ToString();
            values["agent.polling.server_activity_ms"] = ((int)TimeSpan.FromSeconds(60).TotalMilliseconds).ToString();
            values["agent.dotnet.secret.remote_status_interval_ms"] = ((int)TimeSpan.FromSeconds(5).TotalMilliseconds).ToString();
            values["agent.dotnet.secret.potential_controls_interval_ms"] = ((int)TimeSpan.FromMinutes(1).TotalMilliseconds).ToString();
            values["agent.dotnet.secret.library_activity_interval_ms"] = ((int)TimeSpan.FromSeconds(30).TotalMilliseconds).ToString();

            // Boolean defaults set through bool.ToString are stored as "True" or "False", while
            // some keys below hold lowercase literal text instead.
            values["agent.dotnet.secret.is_unit_test_context"] = false.ToString();

            values["protect.samples.probed"] = "50";
            values["protect.samples.blocked"] = "25";
            values["protect.samples.blocked_at_perimeter"] = "25";
            values["protect.samples.exploited"] = "100";
            values["protect.samples.suspicious"] = "100";
            values["agent.dotnet.secret.protect_enable_custom_searchers"] = true.ToString();

            values["api.certificate.ignore_cert_errors"] = "false";

            values["assess.cache.enable_stacktrace_cache"] = true.ToString();
            values["assess.enable_control_detection"] = false.ToString();
            values["assess.enable_scan_headers"] = true.ToString();
            values["assess.enable_scan_response"] = true.ToString();
            values["assess.cache.vulnerability_cache_retain_ms"] = "300_000";
            values["assess.cache.vulnerability_cache_purge_ms"] = "30_000";

            // This key was already set above; this later assignment replaces that value with
            // "30_000".
            values["agent.polling.app_activity_ms"] = "30_000";

            values["agent.route_coverage.enable"] = true.ToString();

            values["agent.logger.log_tag_ranges"] = false.ToString();
            values["agent.dotnet.buffer_pool_size_max"] = "500_000_000";
            values["agent.dotnet.buffer_size_max"] = "15_500_000";

            //discovery
            values["inventory.inspect_database"] = true.ToString();
            values["inventory.inspect_ldap"] = true.ToString();
            values["inventory.inspect_web_calls"] = true.ToString();

            values["agent.dotnet.secret.should_connect"] = true.ToString();

            values["agent.dotnet.secret.log_detailed_findings"] = false.ToString();

            values["agent.dotnet.debug.log_method_sigs"] = false.ToString();
            values["agent.dotnet.debug.log_modified_il"] = false.ToString();

            values["agent.dotnet.secret.finding_header"] = false.ToString();

            values["agent.dotnet.secret.debug_delegate_workaround"] = false.ToString();

            // Called last so that base initialization runs only once every default is in the
            // table.
            base.Initialize();
        }

        /// <summary>
        /// Chooses the profiler paths in layers, each able to replace the one before. Windows file
        /// names under the install directory come first. On Linux the 32-bit path becomes null and
        /// the 64-bit path points to a .so file. On .NET Core, a runtimes subfolder switches both
        /// paths to per-platform native folders; for example, Linux with that folder gives a null
        /// 32-bit path and installPath/runtimes/linux-x64/native/TelrarioProfiler.so. Without the
        /// folder, a warning is logged and the earlier paths stay.
        /// </summary>
        public void AddSensorsSettings()
        {
            var installPath = _directoryProvider.InstallDirectorySensors;

            string profiler32Path;
            string profiler64Path;

            profiler32Path = Path.Combine(installPath, @"TelrarioProfiler-32.dll");
            profiler64Path = Path.Combine(installPath, @"TelrarioProfiler-64.dll");

            if (_runtimeUtil.OsLinux)
            {
                profiler32Path = null;
                profiler64Path = Path.Combine(installPath, @"TelrarioProfiler.so");
            }

            if (_runtimeUtil.NetCore)
            {
                var runtimeDir = Path.Combine(installPath, @"runtimes");

                if (Directory.Exists(runtimeDir))
                {
                    profiler32Path = Path.Combine(runtimeDir, @"win-x86\native\TelrarioProfiler.dll");
                    profiler64Path = Path.Combine(runtimeDir, @"win-x64\native\TelrarioProfiler.dll");

                    if (_runtimeUtil.OsLinux)
                    {
                        profiler32Path = null;
                        profiler64Path = Path.Combine(runtimeDir, @"linux-x64/native/TelrarioProfiler.so");
                    }

                }
                else
                {
                    Logging.LogWarning("Runtime detected to be CoreCLR, but no runtime directory exists, using fallback paths for profilers. This is informative only, no action is required.");
                }
            }

            // A null path is stored as a null value under its key and replaces any earlier entry.
            values["agent.dotnet.secret.profiler32_path"] = profiler32Path;
            values["agent.dotnet.secret.profiler64_path"] = profiler64Path;
        }

        /// <summary>
        /// Copies each entry, overwriting keys already present. An empty dictionary still raises
        /// OnSourceChanged.
        /// </summary>
        public void AddSettings(Dictionary<string, string> configValues)
        {
            foreach (var key in configValues.Keys)
            {
                Values[key] = configValues[key];
            }
            OnSourceChanged(null);
        }
        /// <summary>
        /// Returns false for an unknown key, leaving value null.
        /// </summary>
        public override bool TryGetValue(string key, out string value)
        {
            return Values.TryGetValue(key, out value);
        }
    }

}
