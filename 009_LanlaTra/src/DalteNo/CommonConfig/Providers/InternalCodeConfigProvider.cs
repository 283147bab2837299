using System;
using System.Collections.Generic;
using System.IO;
using DalteNo.CommonConfig;
using DalteNo.CommonConfig.Serialization;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;

namespace DalteNo.CommonConfig.Providers
{
    /// <summary>
    /// Configuration provider which returns values from the <see cref="Values"/> public member. Can be constructed with initial config values.
    /// </summary>
    public class InternalCodeConfigProvider : IConfigProvider
    {
        /// <summary>
        /// This config provider never publishes events (values set with internal code don't change), so ConfigChanged will never be raised.
        /// </summary>
        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        /// <summary>
        /// Config values to return when this provider is asked for values.
        /// </summary>
        public Dictionary<string, string> Values { get; private set; }

        /// <summary>
        /// Construct with initial configuration values.
        /// </summary>
        /// <param name="profilerDir">Directory holding the native profiler binaries</param>
        /// <param name="configValues">Values that override the defaults</param>
        public InternalCodeConfigProvider(string profilerDir, Dictionary<string, string> configValues)
        {
            // Windows layout by default: one profiler per bitness, side by side in profilerDir.
            // The Linux and CoreCLR checks below may replace these paths.
            var profiler32 = Path.Combine(profilerDir, "TelrarioProfiler-32.dll");
            var profiler64 = Path.Combine(profilerDir, "TelrarioProfiler-64.dll");
            // Linux ships only a 64-bit shared object, so the 32-bit path is set to null rather
            // than left pointing at a DLL that cannot exist there.
            if (RuntimeUtil.IsOsLinux())
            {
                profiler32 = null;
                profiler64 = Path.Combine(profilerDir, "TelrarioProfiler.so");
            }
            // This check runs after the Linux one, so on CoreCLR with a "runtimes" directory its
            // paths take priority over the Linux paths above.
            if (RuntimeUtil.IsNetCore())
            {
                // On CoreCLR the native profilers are installed below the "runtimes" directory,
                // following the runtime-identifier directory structure.
                var profilerDirCoreClr = Path.Combine(profilerDir, "runtimes");
                // Without the "runtimes" directory, the paths chosen above stay in effect and only
                // a warning is logged.
                if (Directory.Exists(profilerDirCoreClr))
                {
                    profiler32 = Path.Combine(profilerDirCoreClr, @"win-x86\native\TelrarioProfiler.dll");
                    profiler64 = Path.Combine(profilerDirCoreClr, @"win-x64\native\TelrarioProfiler.dll");
                    // Linux is tested again here because the Windows runtime-identifier paths were
                    // just assigned unconditionally. Forward slashes are used since this path is
                    // only built on Linux.
                    if (RuntimeUtil.IsOsLinux())
                    {
                        profiler32 = null;
                        profiler64 = Path.Combine(profilerDirCoreClr, @"linux-x64/native/TelrarioProfiler.so");
                    }
                }
                else
                {
                    DalteNo.Logs.Logging.LogWarning("Runtime detected to be CoreCLR, but no runtime directory exists, using fallback paths for profilers. This is informative only, no action is required.");
                }
            }

            // Defaults are written first and the caller's configValues are copied last, so any key
            // passed in overrides the matching default.
            this.Values = new Dictionary<string, string>();
            // On Linux this stores a null value. GetValue then returns true with a null value, so
            // callers must not treat "found" as "non-null".
            this.Values["agent.dotnet.secret.profiler32_path"] = profiler32;
            this.Values["agent.dotnet.secret.profiler64_path"] = profiler64;

            this.Values["agent.dotnet.secret.instrumentation_container_class"] = "System.CannotUnloadAppDomainException";

            // Frequency of slow polling loop
            this.Values["agent.polling.app_activity_ms"] = ((int)TimeSpan.FromSeconds(30).TotalMilliseconds).ToString();
            // Frequency of polling for changes to app config like allow/deny regexes
            this.Values["agent.polling.server_activity_ms"] = ((int)TimeSpan.FromSeconds(60).TotalMilliseconds).ToString();
            // Frequency of polling for changes to feature configuration from server
            this.Values["agent.dotnet.secret.remote_status_interval_ms"] = ((int)TimeSpan.FromSeconds(5).TotalMilliseconds).ToString();
            // Frequency to grab potential control samples
            this.Values["agent.dotnet.secret.potential_controls_interval_ms"] = ((int)TimeSpan.FromMinutes(1).TotalMilliseconds).ToString();
            // Frequency for library heartbeats
            this.Values["agent.dotnet.secret.library_activity_interval_ms"] = ((int)TimeSpan.FromSeconds(30).TotalMilliseconds).ToString();
            // Used to set certain flags for unit tests
            this.Values["agent.dotnet.secret.is_unit_test_context"] = false.ToString();

            // Per-category sample limits are stored as decimal strings such as "50", so ToString
            // here is culture-independent only because the numbers are small and positive.
            this.Values["protect.samples.probed"] = 50.ToString();
            this.Values["protect.samples.blocked"] = 25.ToString();
            this.Values["protect.samples.blocked_at_perimeter"] = 25.ToString();
            this.Values["protect.samples.exploited"] = 100.ToString();
            this.Values["protect.samples.suspicious"] = 100.ToString();
            // Stored as bool.ToString(), so these read "False" and "True" with a capital letter.
            // Anything that parses them must compare case-insensitively.
            this.Values["agent.dotnet.secret.protect_cmdinjection_disablethreshold"] = false.ToString();
            this.Values["agent.dotnet.secret.protect_pathtraversal_disablethreshold"] = false.ToString();
            this.Values["agent.dotnet.secret.protect_sqlinjection_disablethreshold"] = false.ToString();
            this.Values["agent.dotnet.secret.protect_unsafefileupload_disablethreshold"] = false.ToString();
            this.Values["agent.dotnet.secret.protect_xss_disablethreshold"] = false.ToString();

            // This is the only boolean here written as a lowercase literal rather than via
            // ToString(), so its casing differs from the others.
            this.Values["api.certificate.ignore_cert_errors"] = "false";

            this.Values["assess.cache.enable_stacktrace_cache"] = true.ToString();
            this.Values["assess.enable_control_detection"] = false.ToString();
            this.Values["assess.enable_scan_headers"] = true.ToString();
            this.Values["assess.enable_scan_response"] = true.ToString();
            // The underscore digit separators are part of the string value itself, so "300_000"
            // reaches readers as-is and must be parsed by code that accepts underscores.
            this.Values["assess.cache.vulnerability_cache_retain_ms"] = "300_000";
            this.Values["assess.cache.vulnerability_cache_purge_ms"] = "30_000";

            // This overwrites the "30000" stored above with "30_000". The later assignment wins,
            // so readers see the underscore form.
            this.Values["agent.polling.app_activity_ms"] = "30_000";
            this.Values["agent.route_coverage.enable"] = true.ToString();
            this.Values["agent.logger.log_tag_ranges"] = false.ToString();

            // "500_000_000" still fits in an int (below 2,147,483,647) once the underscores are
            // removed.
            this.Values["agent.dotnet.buffer_pool_size_max"] = "500_000_000";
            this.Values["agent.dotnet.buffer_size_max"] = "15_500_000";

            this.Values["inventory.inspect_database"] = true.ToString();
            this.Values["inventory.inspect_ldap"] = true.ToString();
            this.Values["inventory.inspect_web_calls"] = true.ToString();

            this.Values["agent.dotnet.secret.should_connect"] = true.ToString();

            this.Values["agent.dotnet.secret.log_benchmark"] = false.ToString();

            this.Values["agent.dotnet.secret.log_detailed_findings"] = false.ToString();
            this.Values["agent.dotnet.secret.finding_header"] = false.ToString();
            this.Values["agent.dotnet.secret.debug_delegate_workaround"] = false.ToString();
            this.Values["agent.dotnet.debug.log_method_sigs"] = false.ToString();
            this.Values["agent.dotnet.debug.log_modified_il"] = false.ToString();

            // A null configValues is allowed and leaves only the defaults. Duplicate keys cannot
            // occur because the source is a dictionary.
            if (configValues != null)
            {
                foreach (var key in configValues.Keys)
                {
                    this.Values[key] = configValues[key];
                }
            }
        }

        /// <summary>
        /// Adds the names of all values held by this provider to the given set.
        /// </summary>
        /// <param name="configKeys">The set to add keys to</param>
        public void AddConfigKeysToSet(HashSet<string> configKeys)
        {
            // Keys are added, never removed, so the caller's set accumulates keys from every
            // provider it is passed to. Keys already in the set are ignored.
            foreach (var k in Values.Keys)
            {
                configKeys.Add(k);
            }
        }

        /// <summary>
        /// Looks up the given configuration entry name in Values and returns it.
        /// </summary>
        /// <param name="name">Name of the configuration entry to return</param>
        /// <param name="value">OUT - The value of the config entry requested</param>
        /// <param name="features">As unused here</param>
        /// <param name="appSettings">As unused here</param>
        /// <returns>True if found</returns>
        public bool GetValue(string name, out object value, Features features = null, AppCreationSettings appSettings = null)
        {
            // Returns true even when the stored value is null, as with profiler32_path on Linux.
            // The features and appSettings arguments are ignored.
            if (Values.TryGetValue(name, out string internalValue))
            {
                value = internalValue;
                return true;
            }
            else
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// This config provider never publishes events, so StartMonitoringForChanges doesn't need to do anything.
        /// </summary>
        public void StartMonitoringForChanges()
        {
        }

        /// <summary>
        /// This config provider never publishes events, so CheckForServerConfigChanges doesn't need to do anything.
        /// </summary>
        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
        }

        /// <summary>
        /// This config provider never publishes events, so CheckForAppConfigChanges doesn't need to do anything.
        /// </summary>
        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
        }

        /// <summary>
        /// This config provider never publishes events, so UpdateConfig doesn't need to do anything.
        /// </summary>
        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
        }

        /// <summary>
        /// We won't update our config version during code-internal manipulations - only when the user calls SetConfigValue - so always return 0 here.
        /// </summary>
        /// <returns>0 - always</returns>
        public int GetConfigVersion()
        {
            // The version stays 0 because these values never change after construction.
            return 0;
        }
    }
}
