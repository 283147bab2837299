/*
 * Reads startup timing metrics from a native profiler library through an exported function. The
 * constructor only sets up a lazy lookup; the lookup runs on the first FetchMetrics call. That
 * lookup picks the 64- or 32-bit profiler path and the runtime-specific export name. FetchMetrics
 * calls the function, which returns a BSTR holding XML. It copies that into a managed string,
 * frees the BSTR, deserializes it into AgentStartupTimings and logs each timing flagged valid. It
 * returns null when the function could not be resolved, when the profiler returns a zero pointer,
 * or when deserialization yields null or throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using DalteNo.Logs;
using DalteNo.Telemetry;
using DalteNo.Telemetry.Models;
using DalteNo.Utilities;
using LanlaTra.Profiler;
using LanlaTra.Sensors.Utilities;
using NLog;

namespace LanlaTra.Telemetry
{
    public class AgentStartupMetricsFetcher : IAgentStartupMetricsFetcher
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AgentStartupMetricsFetcher));

        /// <summary>
        /// The native export takes no arguments and returns a pointer to a BSTR owned by the
        /// caller.
        /// </summary>
        private delegate IntPtr GetStartupTimingsDelegate();

        private readonly Lazy<GetStartupTimingsDelegate> _getStartupTimings;

        public AgentStartupMetricsFetcher(IRuntimeUtil runtimeUtil, IExportsHelper exportsHelper, IProfilerPathProvider profilerPathProvider)
        {
            // ExecutionAndPublication runs the factory at most once, even with concurrent callers.
            // Its result is cached, including a null from a failed lookup, so a failed lookup is
            // never retried.
            _getStartupTimings = new Lazy<GetStartupTimingsDelegate>(() =>
            {
                // Example: on a 64-bit process X64BitProcess is true, so Profiler64Path is used.
                var profilerPath = runtimeUtil.X64BitProcess ? profilerPathProvider.Profiler64Path : profilerPathProvider.Profiler32Path;
                // NetFramework true selects "ClrGetStartupTimings"; otherwise
                // "CoreClrGetStartupTimings" is looked up.
                var methodName = runtimeUtil.NetFramework ? "ClrGetStartupTimings" : "CoreClrGetStartupTimings";
                try
                {
                    var methodPointer = exportsHelper.GetExportedMethodPointer<GetStartupTimingsDelegate>(profilerPath, methodName);
                    Logger.Debug($"{nameof(GetStartupTimingsDelegate)} successfully populated for {methodName}.");
                    return methodPointer;
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, $"Failed to setup {nameof(GetStartupTimingsDelegate)}: {methodName}");
                }
                return null;
            }, LazyThreadSafetyMode.ExecutionAndPublication);
        }
        
        public AgentStartupTimings FetchMetrics()
        {
            // The first access here triggers the export lookup.
            var getStartupTimings = _getStartupTimings?.Value;
            if (getStartupTimings == null)
            {
                Logger.Debug("GetStartupTimings delegate is null, unable to continue");
                return null;
            }
            
            var resultPtr = getStartupTimings();
            if (resultPtr == IntPtr.Zero)
            {
                Logger.Debug("GetStartupTimings delegate received a null response from the Profiler");
                return null;
            }
            
            // The string must be copied before FreeBSTR releases the native memory; resultPtr must
            // not be used after the free.
            var startupTimingsXml = Marshal.PtrToStringBSTR(resultPtr);
            Marshal.FreeBSTR(resultPtr);
            
            Logger.Trace(() => $"GetStartupTimings XML: '{startupTimingsXml}'");
            
            try
            {
                // A null result and a thrown exception are handled separately, but both end in
                // null.
                var startupTimings = XmlUtils.XmlDeserializeFromString<AgentStartupTimings>(startupTimingsXml);

                if (startupTimings == null)
                {
                    Logger.Debug(() => $"GetStartupTimings XML was not de-serialized: {startupTimingsXml}");
                    return null;
                }

                // Only timings flagged valid are logged, as milliseconds with digit grouping.
                if (startupTimings.ValidProfilerStartupTime)
                {
                    Logger.Debug(() => $"{nameof(AgentStartupTimings.ProfilerStartupTime)}: {startupTimings.ProfilerStartupTime:N0} ms");
                }

                if (startupTimings.ValidSensorInitializationTime)
                {
                    Logger.Debug(() => $"{nameof(AgentStartupTimings.SensorInitializationTime)}: {startupTimings.SensorInitializationTime:N0} ms");
                }

                if (startupTimings.ValidFirstRequestTime)
                {
                    Logger.Debug(() => $"{nameof(AgentStartupTimings.FirstRequestTime)}: {startupTimings.FirstRequestTime:N0} ms");
                }

                // Returned even if some timings are still invalid; callers check the Valid flags
                // themselves.
                return startupTimings;
            }
            catch (Exception e)
            {
                Logger.Debug(e, "Failed to de-serialize GetStartupTimings XML");
            }

            return null;
        }
    }
}
