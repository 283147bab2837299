/*
 * Periodically pulls the loaded-library data for the current AppDomain from a native export of the
 * profiler and forwards each assembly to the application activity tracker. The constructor
 * resolves the export from the 32- or 64-bit profiler path that matches the process and registers
 * the polling method as the job's delegate. The polling method accumulates the elapsed time it is
 * given and calls the export only once the configured interval is exceeded, then resets the count.
 */
using System;
using System.Runtime.InteropServices;
using DalteNo.CommonConfig;
using LanlaTra.Utilities;
using DalteNo.Utilities;
using DalteNo.Utilities;
using DalteNo.TeamServerMessages.AppUpdate;
using LanlaTra.Sensors.ApplicationActivity;

namespace LanlaTra.Sensors {
    public class GetLibrariesFromProfilerJob : SensorBackgroundJob {

        private delegate IntPtr GetLibraryInfoForDomainDelegate([MarshalAs(UnmanagedType.LPWStr)] string appDomainName);
        private readonly GetLibraryInfoForDomainDelegate _getLibraryInfo;
        /// <summary>
        /// Defaults to 30000 ms; a positive config value replaces it.
        /// </summary>
        private readonly int _libraryActivityTimeoutMs;
        private int _elapsedSinceLastCheck = 0;

        public GetLibrariesFromProfilerJob(IConfig config) : base(SensorBackgroundJobType.GetLibrariesFromProfiler) {
            var libraryActivityTimeout = TimeSpan.FromSeconds(30);
            _libraryActivityTimeoutMs = (int)libraryActivityTimeout.TotalMilliseconds;

            // In a unit test context the constructor stops here, leaving no delegate registered
            // and the export unresolved.
            if (config.GetBoolValue("agent.dotnet.secret.is_unit_test_context")) {
                return;
            }

            DelegateMethod = GetLibraryDataFromProfiler;

            var timeFromConfig = config.GetIntValue("agent.dotnet.secret.library_activity_interval_ms");
            if (timeFromConfig > 0) {
                _libraryActivityTimeoutMs = timeFromConfig;
            }

            string profiler32Path = config.GetStringValue("agent.dotnet.secret.profiler32_path");
            string profiler64Path = config.GetStringValue("agent.dotnet.secret.profiler64_path");
            string profilerPath = RuntimeUtil.Is64BitProcess()
                ? profiler64Path
                : profiler32Path;

            Logging.LogDebug($"Setting up library collection job from: '{profilerPath}'.  AppDomain [{AppDomain.CurrentDomain.Id}]: {AppDomain.CurrentDomain.FriendlyName}");

            try {
                // A failure to resolve the export is logged and rethrown, so construction of the
                // job fails.
                _getLibraryInfo = ExportsHelper.GetExportedMethodPointer<GetLibraryInfoForDomainDelegate>(profilerPath, "GetLibraryInfo");
                Logging.LogDebug("Successfully initialized Library export delegates");
            }
            catch (Exception exception) {
                Logging.LogError($"{nameof(GetLibrariesFromProfilerJob)}: Could not setup library collection job. {exception}");
                throw;
            }
        }

        private void GetLibraryDataFromProfiler(int elapsedMs) {
            _elapsedSinceLastCheck += elapsedMs;
            // The comparison is strict: with 1000 ms ticks and a 30000 ms interval, the count
            // reaches 30000 on the 30th tick and the export is called on the 31st, at 31000.
            if (_elapsedSinceLastCheck > _libraryActivityTimeoutMs) {
                var appDomainName = AppDomain.CurrentDomain.FriendlyName;

                var libraryDataPtr = _getLibraryInfo(appDomainName);
                string libraryData = null;
                // A zero pointer means no data; otherwise the BSTR is copied into a managed string
                // before FreeBSTR releases the native one.
                if (libraryDataPtr != IntPtr.Zero) {
                    libraryData = Marshal.PtrToStringBSTR(libraryDataPtr);
                    Marshal.FreeBSTR(libraryDataPtr);
                }

                if (!string.IsNullOrEmpty(libraryData)) {
                    
                    Logging.LogVerbose(() => $"{nameof(GetLibrariesFromProfilerJob)}: Got library data: {libraryData}");
                    // Deserialization and the tracker updates run inside a protect scope, which
                    // sets the thread's IsInsideProtectEvent flag for their duration.
                    using (new ProtectScopeHelper()) {
                        var assemblyUpdate = XmlUtils.XmlDeserializeFromString<AssemblyUpdate>(libraryData);
                        Logging.LogVerbose($"Received {assemblyUpdate.Assemblies.Length} new or updated libraries from profiler for appDomain:{appDomainName}.");
                        foreach (var assembly in assemblyUpdate.Assemblies) {
                            ApplicationActivityTracker.Instance.Assemblies.OnAssemblyUpdate(assembly);
                        }
                    }
                }

                // The count restarts after every check, whether or not data came back.
                _elapsedSinceLastCheck = 0;
            }
        }
    }
}
