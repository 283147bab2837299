/*
 * Periodically pulls library data from a native profiler export and passes each reported assembly
 * to the application activity tracker. The constructor picks the 32- or 64-bit profiler path by
 * process bitness, binds the native "GetLibraryInfo" function and registers the collection method
 * as the job's delegate. In unit-test context it returns before either step. Each tick adds
 * elapsed milliseconds to a running total. Once the total passes the threshold, the native call
 * returns XML as a BSTR, which is copied, freed, deserialized and dispatched, and the total is
 * reset.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using LanlaTra.ApplicationActivity;
using LanlaTra.Sensors.Jobs;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra.Sensors
{
    public class GetLibrariesFromProfilerJob : SimpleSensorBackgroundJob
    {
        /// <summary>
        /// StdCall with Unicode marshalling passes the app domain name as a wide-character string;
        /// the returned pointer is read as a BSTR.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate IntPtr GetLibraryInfoDelegate([MarshalAs(UnmanagedType.LPWStr)] string appDomainName);


        private readonly IApplicationActivityTracker applicationActivityTracker;
        private readonly GetLibraryInfoDelegate getLibraryInfoAction;
        private readonly int checkLibraryCollectionElapsedTimeThreshold; // units milliseconds
        /// <summary>
        /// Milliseconds accumulated since the last collection attempt.
        /// </summary>
        private int trackedElapsedTime;

        public GetLibrariesFromProfilerJob(IConfig config, IApplicationActivityTracker applicationActivityTracker) : base(SensorBackgroundJobType.GetLibrariesFromProfiler)
        {
            // The default of 30000 ms is set before the unit-test early return, so the field
            // always has a value.
            checkLibraryCollectionElapsedTimeThreshold = (int)TimeSpan.FromSeconds(30).TotalMilliseconds;

            this.applicationActivityTracker = applicationActivityTracker;

            // Check if we are running in unit test context
            bool isUnitTest = config.GetBoolValue("agent.dotnet.secret.is_unit_test_context", null, null);
            if (isUnitTest) {
                return;
            }
            DelegateMethod = GetLibrariesFromProfiler;

            // Reset library check to custom elapsed time if found
            int configValue = config.GetIntValue("agent.dotnet.secret.library_activity_interval_ms", null, null);
            // Zero or negative values keep the 30000 ms default; a value of 5000 makes collection
            // run on the first tick after the total passes 5000.
            if (configValue > 0)
            {
                checkLibraryCollectionElapsedTimeThreshold = configValue;
            }

            string profiler32 = config.GetStringValue("agent.dotnet.secret.profiler32_path", null, null);
            string profiler64 = config.GetStringValue("agent.dotnet.secret.profiler64_path", null, null);

            string getLibraryInfoDllPath = RuntimeUtil.Is64BitProcess() ? profiler64 : profiler32;
            Logging.LogDebug(() => $"Setting up library collection job from: '{getLibraryInfoDllPath}'.  AppDomain [{AppDomain.CurrentDomain.Id}]: {AppDomain.CurrentDomain.FriendlyName}");

            try {
                getLibraryInfoAction = DynamicInvoker.FetchNativeStaticMethod<GetLibraryInfoDelegate>(
                    getLibraryInfoDllPath, "GetLibraryInfo");
                Logging.LogDebug(() => "Successfully initialized Library export delegates");
            }
            catch (Exception e) {
                Logging.LogError($"{nameof(GetLibrariesFromProfilerJob)}: Could not setup library collection job. {e}");
                // Rethrowing makes construction fail instead of leaving a job whose delegate would
                // call an unbound native function.
                throw;
            }
        }

        /// <summary>
        /// Add the elapsed time to the total tracked elapsed time and call the
        /// library collection delegate when we have hit the wait threshold.
        /// </summary>
        /// <param name="elapsedMilliseconds">Total elapsed time in milliseconds</param>
        private void GetLibrariesFromProfiler(int elapsedMilliseconds)
        {
            trackedElapsedTime += elapsedMilliseconds;

            // The comparison is strict: with a 30000 threshold and 10000 ms ticks, totals of
            // 10000, 20000 and 30000 return here, and the fourth tick (40000) collects.
            if (trackedElapsedTime <= checkLibraryCollectionElapsedTimeThreshold) {
                return;
            }

            string appDomainName = AppDomain.CurrentDomain.FriendlyName;
            IntPtr assemblyUpdatePointer = getLibraryInfoAction(appDomainName);
            string assemblyUpdateXml = null;

            if (assemblyUpdatePointer != IntPtr.Zero)
            {
                // The BSTR is copied into a managed string before it is freed, so the string stays
                // valid after the native memory is released.
                assemblyUpdateXml = Marshal.PtrToStringBSTR(assemblyUpdatePointer);
                Marshal.FreeBSTR(assemblyUpdatePointer);
            }

            if (!string.IsNullOrEmpty(assemblyUpdateXml))
            {
                Logging.LogVerbose(() => "GetLibrariesFromProfilerJob: Got library data: " + assemblyUpdateXml);
                // Marks this thread as inside a protect scope while assembly updates are
                // dispatched.
                using (new ProtectScopeHelper())
                {
                    // get our object from the xml string                    
                    AssemblyUpdate assemblyUpdate = XmlUtils.XmlDeserializeFromString<AssemblyUpdate>(assemblyUpdateXml);
                    // A document without assemblies means there is nothing new to report.
                    if (assemblyUpdate.Assemblies != null)
                    {
                        Logging.LogVerbose(() => $"Received {assemblyUpdate.Assemblies.Length} new or updated libraries from profiler for appDomain:{appDomainName}.");
                        foreach (AssemblyUpdateAssembly assemblyUpdateAssembly in assemblyUpdate.Assemblies)
                        {
                            applicationActivityTracker.Assemblies.OnAssemblyUpdate(assemblyUpdateAssembly);
                        }
                    }
                }
            }

            // The total resets even when no data came back, so the next attempt waits another full
            // threshold.
            trackedElapsedTime = 0;
        }
    }
}
