using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using System;

namespace DalteNo.CommonConfig.Providers
{
        /// <summary>
        /// Compared to the other config providers, this one mostly contains code-specific config values (such
        /// as extensions allowed to log), where the other providers focus on sending server-configurable 
        /// values to the agent
        /// </summary>
        public class InternalCodeConfigProvider : IConfigProvider
        {

        #region Fields

        /// <summary>
        /// Private member for <see cref="Values"/>
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> _values;

        #endregion


        /// <summary>
        /// Event raised when config values are modified (as opposed to the config file being changed on
        /// disk but values not being  changed)
        /// </summary>
        public event System.EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        /// <summary>
        /// The default config values of this provider, overridden by any values passed to the constructor.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> Values
        {
            get
            {
                return _values;
            }
            private set
            {
                _values = value;
            }
        }

        /// <summary>
        /// Constructs an internal code provider from an existing dictionary of values. Populates some of 
        /// the code and environment specific values.
        /// </summary>
        /// <param name="profilerDir">Absolute path to the directory containing the profiler</param>
        /// <param name="configValues">The values to initialize the provider with</param>
        public InternalCodeConfigProvider(string profilerDir, System.Collections.Generic.Dictionary<string, string> configValues)
        {
            // These are the Windows defaults. A path is set for both 32-bit and 64-bit because no
            // bitness check is made here.
            string profiler32Path = System.IO.Path.Combine(profilerDir, "TelrarioProfiler-32.dll");
            string profiler64Path = System.IO.Path.Combine(profilerDir, "TelrarioProfiler-64.dll");

            // On Linux only a 64-bit shared object is offered. The 32-bit entry is stored as null,
            // so GetValue still returns true for that key but hands back a null value.
            if (RuntimeUtil.IsOsLinux())
            {
                profiler32Path = null;
                profiler64Path = System.IO.Path.Combine(profilerDir, "TelrarioProfiler.so");
            }

            // On CoreCLR the paths above are replaced only when a "runtimes" directory exists.
            // Otherwise the flat-directory paths from above are kept and a warning is logged.
            if (RuntimeUtil.IsNetCore())
            {
                // We'll pass CLR core hints on the profiler path and let the native stuff figure it out.
                var runtimesDir = System.IO.Path.Combine(profilerDir, "runtimes");

                if (System.IO.Directory.Exists(runtimesDir))
                {
                    profiler32Path = System.IO.Path.Combine(runtimesDir, @"win-x86\native\TelrarioProfiler.dll");
                    profiler64Path = System.IO.Path.Combine(runtimesDir, @"win-x64\native\TelrarioProfiler.dll");

                    // The Linux check is repeated here so that the runtimes layout also drops the
                    // 32-bit path and points at the linux-x64 shared object.
                    if (RuntimeUtil.IsOsLinux())
                    {
                        profiler32Path = null;
                        profiler64Path = System.IO.Path.Combine(runtimesDir, "linux-x64/native/TelrarioProfiler.so");
                    }
                }
                else
                {
                    Logging.LogWarning("Runtime detected to be CoreCLR, but no runtime directory exists, using fallback " +
                                       "paths for profilers. This is informative only, no action is required.");
                }
            }

            // Initialize to default values
            Values = new System.Collections.Generic.Dictionary<string, string>();
            Values["agent.dotnet.secret.profiler32_path"] = profiler32Path;
            Values["agent.dotnet.secret.profiler64_path"] = profiler64Path;
            Values["agent.dotnet.secret.instrumentation_container_class"] = "System.CannotUnloadAppDomainException";
            // Intervals are stored as whole milliseconds in string form. For example, 30 s gives
            // "30000", and the int cast drops any fractional millisecond.
            Values["agent.polling.app_activity_ms"] = ((int) TimeSpan.FromSeconds(30.0).TotalMilliseconds).ToString();
            Values["agent.polling.server_activity_ms"] = ((int) TimeSpan.FromSeconds(60.0).TotalMilliseconds).ToString();
            // 5 s gives "5000".
            Values["agent.dotnet.secret.remote_status_interval_ms"] = ((int) TimeSpan.FromSeconds(5.0).TotalMilliseconds).ToString();
            // 1 min gives "60000".
            Values["agent.dotnet.secret.potential_controls_interval_ms"] = ((int) TimeSpan.FromMinutes(1.0).TotalMilliseconds).ToString();
            Values["agent.dotnet.secret.library_activity_interval_ms"] = ((int) TimeSpan.FromSeconds(30.0).TotalMilliseconds).ToString();
            // Boolean defaults written through bool.ToString() are stored as "False" or "True"
            // with a capital letter, so anything reading these keys must accept that casing.
            Values["agent.dotnet.secret.is_unit_test_context"] = false.ToString();

            // The following are placeholders until the Features object is parsed. Actual 
            // defaults are set there.
            Values["protect.samples.probed"] = "50";
            // Like "protect.samples.probed" above, these sample limits are placeholders. The real
            // defaults are applied when the Features object is parsed.
            Values["protect.samples.blocked"] = "25";
            Values["protect.samples.blocked_at_perimeter"] = "25";
            Values["protect.samples.exploited"] = "100";
            Values["protect.samples.suspicious"] = "100";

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
            Values["assess.cache.vulnerability_cache_retain_ms"] = "300_000";
            Values["assess.cache.vulnerability_cache_purge_ms"] = "30_000";
            Values["agent.polling.app_activity_ms"] = "30_000";
            Values["agent.route_coverage.enable"] = true.ToString();
            Values["agent.logger.log_tag_ranges"] = false.ToString();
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

            // Any provided values override the defaults
            if (configValues != null)
            {
                // Supplied values are copied after all defaults are set, so they always win. Keys
                // that have no default are added as new entries, and a supplied null replaces a
                // default with null. When configValues is null, only the defaults remain.
                foreach (var key in configValues.Keys)
                {
                    Values[key] = configValues[key];
                }
            }
        }

        /// <summary>
        /// Adds all of the config values key strings to a Set. 
        /// Example: HashSet<string> configKeys = new HashSet<string>();
        ///          _provider.AddConfigKeysToSet(configKeys);
        /// </summary>
        /// <param name="configKeys">HashSet of type string which we will add keys to</param>
        public void AddConfigKeysToSet(System.Collections.Generic.HashSet<string> configKeys)
        {
            // Keys are added to a set, so any key already added by another provider is not
            // duplicated. Existing entries in configKeys are left in place.
            var it_Values = Values.Keys.GetEnumerator();
            while(it_Values.MoveNext())
            {
                var arg = it_Values.Current;
                configKeys.Add(arg);
            }
        }

        /// <summary>
        /// A method to get a config value based on its key name
        /// </summary>
        /// <param name="name">The fully qualified (can be relative) config key name.</param>
        /// <param name="value">Holds the optional reference to the field to receive the fetched value.</param>
        /// <param name="features">Optional set of features.</param>
        /// <param name="appSettings">Optional app settings.</param>
        /// <returns>True if configuration value provided</returns>
        public bool GetValue(string name, out object value, DalteNo.TeamServerMessages.Features features = null, DalteNo.TeamServerMessages.AppCreate.AppCreationSettings appSettings = null)

        {
            // Only this provider's own dictionary is consulted, and features and appSettings are
            // not used. A hit always yields a string, or null when the stored value is null.
            if (Values.TryGetValue(name, out string valString))
            {
                value = valString;
                return true;
            }
            
            value = null;
            return false;
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        public void StartMonitoringForChanges()
        {
            // This provider has no external source to watch.
            return;
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        /// <param name="newFeatures"> The new features that we will pass to the agent. We are ignoring them here
        /// though.
        /// </param>
        /// 
        /// <param name="currentFeatures"></param>
        public void CheckForServerConfigChanges(DalteNo.TeamServerMessages.Features currentFeatures, DalteNo.TeamServerMessages.Features newFeatures)
        {
            return;
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        /// <param name="newSettings">Ignored.</param>
        /// 
        /// <param name="currentSettings">Ignored.</param>
        public void CheckForAppConfigChanges(DalteNo.TeamServerMessages.AppCreate.AppCreationSettings currentSettings, DalteNo.TeamServerMessages.AppCreate.AppCreationSettings newSettings)
        {
            return;
        }

        /// <summary>
        /// Ignore all future calls as this is not configurable at runtime.
        /// </summary>
        /// <param name="values">The passed in config values, ignored.</param>
        public void UpdateConfig(DalteNo.CommonConfig.Serialization.SerializableDictionary<string, string> values)
        {
            // Values are fixed once the constructor finishes. This provider never changes them
            // afterwards and never raises ConfigChanged.
            return;
        }

        /// <summary>
        /// Does nothing.
        /// </summary>
        /// <returns>Always zero</returns>
        public int GetConfigVersion()
        {
            // The version stays at zero because the values never change after construction.
            return 0;
        }
    }
}
