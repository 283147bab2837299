/*
 * Pulls library data for the current AppDomain from a native profiler export and passes each
 * reported assembly to the application activity tracker. The constructor picks the 32- or 64-bit
 * profiler path by process bitness, resolves its GetLibraryInfo export and sets the job delegate.
 * On each background tick the job adds the elapsed time, and once past the timeout it calls the
 * export, copies and frees the returned BSTR, and parses the XML as an AssemblyUpdate. In a
 * unit-test context the constructor returns before the delegate or the export is set up.
 */
namespace LanlaTra.BackgroundJobs
{
    using System;
    using System.Runtime.InteropServices;
    using ApplicationActivity;
    using Common.Configurations;
    using Common.Logs;
    using Common.TeamServerMessages.AppUpdate;
    using Common.Utilities;
    using Protect;
    using Sensors.Utilities;

    public class GetLibrariesFromProfilerJob : SimpleSensorBackgroundJob
    {
        /// <summary>
        /// The default is 30000 ms between profiler queries; a positive configured interval
        /// replaces it.
        /// </summary>
        private readonly int _libraryActivityTimeoutMs = (int)TimeSpan.FromSeconds(30).TotalMilliseconds;

        private readonly IApplicationActivityTracker _applicationActivityTracker;

        /// <summary>
        /// External call into the profiler to get the libraries for an appDomain
        /// </summary>
        private readonly GetLibraryInfoForDomainDelegate _getLibraryInfo;

        private readonly Common.Utilities.IRuntimeUtil _runtimeUtil;

        private readonly IExportsHelper _exportsHelper;

        private int _elapsedSinceLastCheck;

        public GetLibrariesFromProfilerJob(
            IConfiguration config,
            IApplicationActivityTracker applicationActivityTracker,
            IRuntimeUtil runtimeUtil,
            IExportsHelper exportsHelper)
            : base(SensorBackgroundJobType.GetLibrariesFromProfiler)
        {
            _applicationActivityTracker = applicationActivityTracker;
            _runtimeUtil = runtimeUtil;
            _exportsHelper = exportsHelper;

            // Returning here leaves both DelegateMethod and _getLibraryInfo unset.
            if (config.GetBoolValue("agent.dotnet.secret.is_unit_test_context"))
            {
                return;
            }

            DelegateMethod = GetLibraryDataFromProfiler;

            var libraryActivityInterval = config.GetIntValue("agent.dotnet.secret.library_activity_interval_ms");
            // A configured value of zero or less keeps the 30-second default.
            if (libraryActivityInterval > 0)
            {
                _libraryActivityTimeoutMs = libraryActivityInterval;
            }

            // get the path for the profiler
            var profiler32Path = config.GetStringValue("agent.dotnet.secret.profiler32_path");
            var profiler64Path = config.GetStringValue("agent.dotnet.secret.profiler64_path");

            // Determine which profiler to use based on the runtime os architecture
            string profilerPath = _runtimeUtil.X64BitProcess ? profiler64Path : profiler32Path;

            Logging.LogDebug(() =>
                $"Setting up library collection job from: '{profilerPath}'.  AppDomain [{AppDomain.CurrentDomain.Id}]: {AppDomain.CurrentDomain.FriendlyName}");

            try
            {
                // If the export cannot be resolved, the error is logged and rethrown, so
                // construction fails instead of yielding a job with no export.
                _getLibraryInfo =
                    _exportsHelper.GetExportedMethodPointer<GetLibraryInfoForDomainDelegate>(profilerPath,
                        "GetLibraryInfo");

                Logging.LogDebug(() => "Successfully initialized Library export delegates");
            }
            catch (Exception ex)
            {
                Logging.LogError($"{nameof(GetLibrariesFromProfilerJob)}: Could not setup library collection job. {ex}");
                throw;
            }
        }

        /// <summary>
        /// Current thread activity determines when/if we need to query the profiler for any library updates.
        /// </summary>
        private void GetLibraryDataFromProfiler(int elapsedMs)
        {
            // Time is added before the check, so the tick that crosses the timeout queries at
            // once. With 1000 ms ticks and the 30000 ms default, the query runs when the total
            // reaches 31000.
            _elapsedSinceLastCheck += elapsedMs;

            if (_elapsedSinceLastCheck > _libraryActivityTimeoutMs)
            {
                var appDomainName = AppDomain.CurrentDomain.FriendlyName;

                // The export is given the AppDomain's friendly name and returns a BSTR pointer; a
                // zero pointer is treated as no data.
                var libraryInfoPtr = _getLibraryInfo(appDomainName);

                string libraryData = null;
                if (libraryInfoPtr != IntPtr.Zero)
                {
                    // The text is copied into a managed string before the BSTR is freed, so
                    // libraryData stays valid; freeing the BSTR is this job's duty.
                    libraryData = Marshal.PtrToStringBSTR(libraryInfoPtr);
                    Marshal.FreeBSTR(libraryInfoPtr);
                }

                if (!string.IsNullOrEmpty(libraryData))
                {
                    Logging.LogVerbose(() =>
                        $"{nameof(GetLibrariesFromProfilerJob)}: Got library data: " + libraryData);

                    // The scope is held until the end of this if-block, covering deserialization
                    // and every tracker update.
                    using var _ = new ProtectScopeHelper();

                    var assemblyUpdate = XmlUtils.XmlDeserializeFromString<AssemblyUpdate>(libraryData);

                    // A document without assemblies is accepted and reports nothing.
                    if (assemblyUpdate.Assemblies != null)
                    {
                        Logging.LogVerbose(() =>
                            $"Received {assemblyUpdate.Assemblies.Length} new or updated libraries from profiler for appDomain:{appDomainName}.");

                        foreach (var assembly in assemblyUpdate.Assemblies)
                        {
                            _applicationActivityTracker.Assemblies.OnAssemblyUpdate(assembly);
                        }
                    }
                }

                // The counter resets after every query, including one that returned no data.
                _elapsedSinceLastCheck = 0;
            }
        }

        /// <summary>
        /// When dereferencing the export we receive a <see cref="System.IntPtr"/> which we then
        /// marshal to a c# string immediately.
        /// </summary>
        /// <param name="appDomainName"></param>
        /// <returns></returns>
        private delegate IntPtr GetLibraryInfoForDomainDelegate(
            [MarshalAs(UnmanagedType.LPWStr)] string appDomainName);
    }
}
