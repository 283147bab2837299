using System;
using System.Collections.Generic;
using System.IO;
using DalteNo.Configurations.Models;
using DalteNo.Logs;
using DalteNo.Utilities;

namespace DalteNo.Configurations.ValueSources
{
    /// <summary>
    /// Represents a value source loaded from integration and hard-coded code level defaults.
    /// </summary>
    public class InternalConfigValueSource : ValueSource
    {
        /// <summary>
        /// A key-value dictionary holding configurable values.
        /// </summary>
        public Dictionary<string, string> Values { get; private set; }

        /// <summary>
        /// Provides runtime information. CLR 2/4, CoreCLR, Linux, or Windows.
        /// </summary>
        private readonly IRuntimeUtil _runtime;

        /// <summary>
        /// The provider that tells us where our root directory is.
        /// </summary>
        private readonly ITelrarioDirectoryProvider _directoryProvider;

        /// <summary>
        /// Creates the source and fills it with the hard-coded defaults.
        /// </summary>
        public InternalConfigValueSource(IRuntimeUtil runtimeUtil, ITelrarioDirectoryProvider directoryProvider)
        {
            _runtime = runtimeUtil;
            _directoryProvider = directoryProvider;

            // Hard-coded code-level defaults.
            Values = new Dictionary<string, string>();

            // The machine name is read once, when the source is built, so a later rename is not
            // picked up until the agent restarts.
            Values["server.name"] = Environment.MachineName;

            // ExecutionManager.cs
            Values["agent.dotnet.secret.instrumentation_container_class"] = "System.CannotUnloadAppDomainException";

            // Remote Configuration Manager
            Values["agent.polling.app_activity_ms"] = ((int)TimeSpan.FromSeconds(30).TotalMilliseconds)
                .ToString(); // How often the session metadata is sent to TS.
            // Each interval is stored as milliseconds in text, e.g. 60 seconds becomes "60000",
            // because every value in this dictionary is a string that a converter parses later.
            Values["agent.polling.server_activity_ms"] = ((int)TimeSpan.FromSeconds(60).TotalMilliseconds)
                .ToString(); // How often the server metadata is sent to TS.
            // 5 seconds gives "5000"; this is the shortest of these polling intervals.
            Values["agent.dotnet.secret.remote_status_interval_ms"] = ((int)TimeSpan.FromSeconds(5).TotalMilliseconds)
                .ToString(); // How often the agent pings TS for new settings.
            // One minute gives "60000".
            Values["agent.dotnet.secret.potential_controls_interval_ms"] = ((int)TimeSpan.FromMinutes(1).TotalMilliseconds)
                .ToString(); // How often the agent reports controls that it believes the user can control (e.g. path traversal thresholds).
            Values["agent.dotnet.secret.library_activity_interval_ms"] = ((int)TimeSpan.FromSeconds(30).TotalMilliseconds)
                .ToString(); // How often the agent reports back to TeamServer the libraries detected in it's assembly cache.
            // Design decision: We don't use TS for this. This should never be set and is only used for testing.
            Values["agent.dotnet.secret.is_unit_test_context"] = false.ToString();

            // These protect sample values are read only when no provider with a lower order number
            // answers the key.
            Values["protect.samples.probed"] = "50"; // Overriden by Defaults.cs
            Values["protect.samples.blocked"] = "25"; // Overriden by Defaults.cs
            Values["protect.samples.blocked_at_perimeter"] = "25"; // Overriden by Defaults.cs
            Values["protect.samples.exploited"] = "100"; // Overriden by Defaults.cs
            Values["protect.samples.suspicious"] = "100"; // Overriden by Defaults.cs

            // TraceFilters.cs
            Values["agent.dotnet.secret.protect_cmdinjection_disablethreshold"] = false.ToString();
            Values["agent.dotnet.secret.protect_pathtraversal_disablethreshold"] = false.ToString();
            Values["agent.dotnet.secret.protect_sqlinjection_disablethreshold"] = false.ToString();
            Values["agent.dotnet.secret.protect_unsafefileupload_disablethreshold"] = false.ToString();
            Values["agent.dotnet.secret.protect_xss_disablethreshold"] = false.ToString();

            // Used by Root CA installer. Never configured via TS.
            Values["api.certificate.ignore_cert_errors"] = "false";

            Values["assess.cache.enable_stacktrace_cache"] = true.ToString();
            Values["assess.enable_control_detection"] = false.ToString();
            Values["assess.enable_scan_headers"] = true.ToString();
            Values["assess.enable_scan_response"] = true.ToString();
            // Underscores are allowed here because StandardValueOverrider strips them before an
            // int conversion, so "300_000" reads as 300000.
            Values["assess.cache.vulnerability_cache_retain_ms"] = "300_000";
            Values["assess.cache.vulnerability_cache_purge_ms"] = "30_000";

            // This replaces the "30000" assigned earlier for the same key; the later assignment
            // wins, and after underscore removal both give 30000.
            Values["agent.polling.app_activity_ms"] = "30_000"; // Overriden by Defaults.cs

            Values["agent.route_coverage.enable"] = true.ToString(); // Overriden by Defaults.cs

            // ILogger.cs
            Values["agent.logger.log_tag_ranges"] = false.ToString();

            // Max buffer sizes for sending messages.
            Values["agent.dotnet.buffer_pool_size_max"] = "500_000_000"; // Overriden by Defaults.cs
            // "15_500_000" becomes 15500000 once the underscores are stripped, which is within the
            // int range.
            Values["agent.dotnet.buffer_size_max"] = "15_500_000"; // Overriden by Defaults.cs

            // Inventory.cs
            Values["inventory.inspect_database"] = true.ToString(); // Overriden by Defaults.cs
            Values["inventory.inspect_ldap"] = true.ToString(); // Overriden by Defaults.cs
            Values["inventory.inspect_web_calls"] = true.ToString(); // Overriden by Defaults.cs

            Values["agent.dotnet.secret.should_connect"] = true.ToString();

            Values["agent.dotnet.secret.log_benchmark"] = false.ToString();
            Values["agent.dotnet.secret.log_detailed_findings"] = false.ToString(); // Overriden by Defaults.cs
            Values["agent.dotnet.debug.log_method_sigs"] = false.ToString();
            Values["agent.dotnet.debug.log_modified_il"] = false.ToString();
            Values["agent.dotnet.secret.finding_header"] = false.ToString(); // Used to print assessments to the server header.
            Values["agent.dotnet.secret.debug_delegate_workaround"] = false.ToString(); // Describes if we use BeginInvoke instead of Invoke for firing sensor events.

            // Initialize runs only after every default has been added, so a derived override would
            // see the complete dictionary.
            base.Initialize();
        }

        /// <summary>
        /// Add all of the sensors settings keys to this value source. This method is called AFTER our default values
        /// are added.
        /// </summary>
        public void AddSensorsSettings()
        {
            // Path.Combine throws if the sensors directory is null, so every path below depends on
            // this value being set.
            string sensorRoot = _directoryProvider.InstallDirectorySensors; // The bottom half of this method assumes this is valid, so we can't short-circuit it.

            // Agent.dotnet.secret.profiler(32|64)_path
            string agentProfiler32Path = Path.Combine(sensorRoot, "TelrarioProfiler-32.dll");
            string agentProfiler64Path = Path.Combine(sensorRoot, "TelrarioProfiler-64.dll");

            // On Linux only a 64-bit shared object is configured, so the 32-bit path is cleared
            // here.
            if (_runtime.OsLinux)
            {
                // .NET Framework and Core on Linux must not set a 32bit version.
                agentProfiler32Path = null;
                agentProfiler64Path = Path.Combine(sensorRoot, "TelrarioProfiler.so");
            }

            // When the runtimes directory is missing on CoreCLR, the flat paths chosen above
            // remain in use as the fallback.
            if (_runtime.NetCore)
            {
                // On CoreCLR the profilers live in the runtimes directory, if it exists.
                string runtimesDirectory = Path.Combine(sensorRoot, "runtimes"); // C:\Program Files\telrario\.NET\runtimes
                if (Directory.Exists(runtimesDirectory))
                {
                    agentProfiler32Path = Path.Combine(runtimesDirectory, @"win-x86\native\TelrarioProfiler.dll");
                    agentProfiler64Path = Path.Combine(runtimesDirectory, @"win-x64\native\TelrarioProfiler.dll");

                    // The Linux check is repeated because the runtimes layout above has just
                    // written a Windows x86 path over the null set earlier.
                    if (_runtime.OsLinux)
                    {
                        // .NET Framework and Core on Linux must not set a 32bit version.
                        agentProfiler32Path = null;
                        agentProfiler64Path = Path.Combine(runtimesDirectory, @"linux-x64/native/TelrarioProfiler.so");
                    }
                }
                else
                {
                    // We can stil continue on here, as we have set fallbacks.
                    Logging.LogWarning(
                        "Runtime detected to be CoreCLR, but no runtime directory exists, using fallback paths for profilers. This is informative only, no action is required.");
                }
            }

            // A null path is stored as a null value, so a lookup of this key finds it and reports
            // the value as null.
            Values["agent.dotnet.secret.profiler32_path"] = agentProfiler32Path;
            Values["agent.dotnet.secret.profiler64_path"] = agentProfiler64Path;

            // For net core only, enable the internal container flag.
            if (_runtime.NetCore) { Values["agent.dotnet.container"] = true.ToString(); }
        }

        /// <summary>
        /// Add key-value settings to our object.
        /// </summary>
        /// <param name="configValues">The dictionary of key-value settings.</param>
        public void AddSettings(Dictionary<string, string> configValues)
        {
            // Keys that already exist are overwritten, so a later AddSettings call replaces both
            // the built-in defaults and the sensor paths.
            foreach (var key in configValues.Keys)
            {
                Values[key] = configValues[key];
            }
            // A single change notification is raised for the whole batch, even when the dictionary
            // is empty.
            OnSourceChanged();
        }

        /// <summary>
        /// Attempts to receive a value at an existing key and returns true or false depending on if it exists
        /// </summary>
        /// <param name="key">the key to retrieve, must be a CONSTANT at COMPILE time. Do not dynamically build it.</param>
        /// <param name="value">The value to store in, return null if no value exists for the provided key</param>
        /// <returns>true if a returnVal was found false if not</returns>
        public bool TryGetValue(string key, out string value)
        {
            return Values.TryGetValue(key, out value);
        }
    }
}
