/*
 * Holds the agent-only settings in one string dictionary that InternalValueProvider reads through
 * TryGetValue. The constructor fills fixed defaults. AddSensorsSettings adds profiler paths chosen
 * from the operating system and runtime. AddSettings merges caller-supplied values and then raises
 * SourceChanged so listeners can react. Every write goes through the dictionary indexer, so a
 * repeated key replaces the earlier value instead of throwing.
 */
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;

namespace DalteNo.Configurations.ValueSources
{
    /// <summary>
    /// Contains a dictionary of values that shouldn't be set by the user or managed externally.
    /// </summary>
    public class InternalConfigValueSource : ValueSource
    {
        /// <summary>
        /// Gets or sets the underlying values collection.
        /// </summary>
        public Dictionary<string, string> Values { get; private set; }

        /// <summary>
        /// Both dependencies are used only by AddSensorsSettings, not by the constructor.
        /// </summary>
        private readonly ITelrarioDirectoryProvider _directoryProvider;
        private readonly IRuntimeUtil _runtime;

        /// <summary>
        /// The profiler path keys and agent.dotnet.container are absent until AddSensorsSettings is
        /// called, and the constructor raises no SourceChanged.
        /// </summary>
        public InternalConfigValueSource(IRuntimeUtil runtimeUtil, ITelrarioDirectoryProvider directoryProvider)
        {
            _runtime = runtimeUtil;
            _directoryProvider = directoryProvider;

            Values = new Dictionary<string, string>();


            // Read once at construction, so a later machine rename is not reflected here.
            Values["server.name"] = Environment.MachineName;
            Values["agent.dotnet.secret.instrumentation_container_class"] = "System.CannotUnloadAppDomainException";
            // TimeSpan.FromSeconds(30).TotalMilliseconds is 30000.0, which is cast to int and
            // stored as "30000"; the next line gives "60000" the same way.
            Values["agent.polling.app_activity_ms"] = ((int)TimeSpan.FromSeconds(30).TotalMilliseconds).ToString();
            Values["agent.polling.server_activity_ms"] = ((int)TimeSpan.FromSeconds(60).TotalMilliseconds).ToString();


            // Controls how often Agent calls TS/remote_status
            Values["agent.dotnet.secret.remote_status_interval_ms"] = ((int)TimeSpan.FromSeconds(5).TotalMilliseconds).ToString();


            // Controls how often Agent calls TS/set_potential_controls
            Values["agent.dotnet.secret.potential_controls_interval_ms"] = ((int)TimeSpan.FromMinutes(1).TotalMilliseconds).ToString();

            // Library data export interval
            Values["agent.dotnet.secret.library_activity_interval_ms"] = ((int)TimeSpan.FromSeconds(30).TotalMilliseconds).ToString();

            // bool.ToString() produces "False" or "True", capitalised, unlike the lowercase
            // literals used for some other keys.
            Values["agent.dotnet.secret.is_unit_test_context"] = false.ToString();


            Values["protect.samples.probed"] = "50";
            Values["protect.samples.blocked"] = "25";
            Values["protect.samples.blocked_at_perimeter"] = "25";
            Values["protect.samples.exploited"] = "100";
            Values["protect.samples.suspicious"] = "100";

            Values["agent.dotnet.secret.protect_cmdinjection_disablethreshold"] = false.ToString();
            Values["agent.dotnet.secret.protect_pathtraversal_disablethreshold"] = false.ToString();
            Values["agent.dotnet.secret.protect_sqlinjection_disablethreshold"] = false.ToString();
            Values["agent.dotnet.secret.protect_unsafefileupload_disablethreshold"] = false.ToString();
            Values["agent.dotnet.secret.protect_xss_disablethreshold"] = false.ToString();


            // Validate server certificates
            Values["api.certificate.ignore_cert_errors"] = "false";

            // PATTERN CACHE
            Values["assess.cache.enable_stacktrace_cache"] = true.ToString();


            // Enable control detection
            Values["assess.enable_control_detection"] = false.ToString();

            // Enable Header Scanning
            Values["assess.enable_scan_headers"] = true.ToString();

            // Enable Response Scanning (XSS)
            Values["assess.enable_scan_response"] = true.ToString();


            // Vulnerability Cache
            Values["assess.cache.vulnerability_cache_retain_ms"] = "300_000";
            // Underscore separators stay in the stored string. StandardValueOverrider strips them
            // when an int is requested, so "300_000" above and "30_000" here become 300000 and
            // 30000.
            Values["assess.cache.vulnerability_cache_purge_ms"] = "30_000";

            // Replaces the "30000" assigned to the same key earlier in the constructor; once
            // underscores are removed for an int request, both give 30000.
            Values["agent.polling.app_activity_ms"] = "30_000";

            // Route-Coverage
            Values["agent.route_coverage.enable"] = true.ToString();

            // Logger
            Values["agent.logger.log_tag_ranges"] = false.ToString();


            // 500MB
            Values["agent.dotnet.buffer_pool_size_max"] = "500_000_000";

            // 15.5MB
            Values["agent.dotnet.buffer_size_max"] = "15_500_000";


            Values["inventory.inspect_database"] = true.ToString();
            Values["inventory.inspect_ldap"] = true.ToString();
            Values["inventory.inspect_web_calls"] = true.ToString();


            // Local Agent Settings
            Values["agent.dotnet.secret.should_connect"] = true.ToString();
            Values["agent.dotnet.secret.log_benchmark"] = false.ToString();
            Values["agent.dotnet.secret.log_detailed_findings"] = false.ToString();


            // ------ Debug Config
            Values["agent.dotnet.debug.log_method_sigs"] = false.ToString();

            Values["agent.dotnet.debug.log_modified_il"] = false.ToString();

            Values["agent.dotnet.secret.finding_header"] = false.ToString();
            Values["agent.dotnet.secret.debug_delegate_workaround"] = false.ToString();

            // Initialize
            Initialize();

        }

        /// <summary>
        /// Creates and adds the union set of profiler & config settings.
        /// </summary>
        public void AddSensorsSettings()
        {
            // Figure out the profiler paths
            var installDirectory = _directoryProvider.InstallDirectorySensors;

            // These defaults stay when neither the Linux branch nor the .NET Core branch below
            // replaces them: separate 32-bit and 64-bit profilers directly in the sensors install
            // directory.
            string profiler32 = Path.Combine(installDirectory, "TelrarioProfiler-32.dll");
            string profiler64 = Path.Combine(installDirectory, "TelrarioProfiler-64.dll");

            // New .NET Core style (via nuget)
            // runtimes/
            //  win-x64/
            //      native/
            //          TelrarioProfiler.dll
            //  win-x86/
            //      native/
            //          TelrarioProfiler.dll
            //   linux-x64/   (etc..)
            // .NET Core support
            if (_runtime.OsLinux)
            {
                // 64 only
                profiler32 = null;
                // On Linux only a 64-bit shared object is set. The 32-bit path is null and is
                // stored as a null value, so TryGetValue still returns true for that key.
                profiler64 = Path.Combine(installDirectory, "TelrarioProfiler.so");
            }

            if (_runtime.NetCore)
            {
                // For an install directory D this is D/runtimes. Its existence is checked each
                // time this method runs, not at construction.
                var runtimesDirectory = Path.Combine(installDirectory, "runtimes");

                if (Directory.Exists(runtimesDirectory))
                {
                    // Windows pathing
                    // Linux is handled above
                    profiler32 = Path.Combine(runtimesDirectory, "win-x86\\native\\TelrarioProfiler.dll");
                    profiler64 = Path.Combine(runtimesDirectory, "win-x64\\native\\TelrarioProfiler.dll");

                    // On Linux with .NET Core, the Windows runtimes paths just set are replaced
                    // with the linux-x64 layout.
                    if (_runtime.OsLinux)
                    {
                        profiler32 = null;
                        profiler64 = Path.Combine(runtimesDirectory, "linux-x64/native/TelrarioProfiler.so");
                    }
                }
                else
                {
                    // Without a runtimes directory the earlier paths remain: either the Linux .so
                    // in the install directory or the two install-directory DLLs.
                    Logs.Logging.LogWarning("Runtime detected to be CoreCLR, but no runtime directory exists, using fallback paths for profilers. This is informative only, no action is required.");
                }

            }

            // Written even when null, replacing any path set by an earlier call.
            Values["agent.dotnet.secret.profiler32_path"] = profiler32;
            Values["agent.dotnet.secret.profiler64_path"] = profiler64;


            // Only .NET Core sets this key here; on other runtimes this source holds no value for
            // it.
            if (_runtime.NetCore) 
            {
                // This should auto-detect, this is an override
                Values["agent.dotnet.container"] = true.ToString();
            }

        }

        /// <summary>
        /// Existing keys are overwritten and new ones are added, and a null dictionary throws on
        /// Keys. SourceChanged is raised once after the whole merge, even for an empty dictionary,
        /// whereas AddSensorsSettings raises nothing.
        /// </summary>
        public void AddSettings(Dictionary<string, string> configValues)
        {
            foreach (var key in configValues.Keys)
            {
                Values[key] = configValues[key];
            }

            // Raise the event that the source has changed.
            OnSourceChanged();
        }


        /// <summary>
        /// Uses the default string comparer, so keys match case-sensitively and a null key throws
        /// ArgumentNullException.
        /// </summary>
        public bool TryGetValue(string key, out string value)
        {
            return Values.TryGetValue(key, out value);
        }
    }
}
