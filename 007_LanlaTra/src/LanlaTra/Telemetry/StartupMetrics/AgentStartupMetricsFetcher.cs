/*
 * Reads agent startup timings from the native profiler. A function exported by the profiler
 * library is resolved on first use, and its export name depends on whether the runtime is .NET
 * Framework. Calling it returns a BSTR holding XML, which is copied, freed and parsed into an
 * AgentStartupTimings with three times and three validity flags. A failed lookup, a zero pointer,
 * a blank string or unparsable XML is logged and yields null rather than an exception, so a caller
 * can simply poll again later.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using DalteNo.Logs;
using DalteNo.Product.Protect;
using DalteNo.Telemetry.Models;
using DalteNo.Utilities;
using LanlaTra.Instrumentation.Profiler;

namespace LanlaTra.Telemetry.StartupMetrics
{
    public class AgentStartupMetricsFetcher : IAgentStartupMetricsFetcher
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(AgentStartupMetricsFetcher));
        
        /// <summary>
        /// ExecutionAndPublication runs the factory at most once, even with concurrent callers.
        /// Because a failed lookup returns null instead of throwing, that null is cached, and every
        /// later fetch skips the export lookup and returns null.
        /// </summary>
        private readonly Lazy<GetStartupTimingsDelegate> _getStartupTimings;

        public AgentStartupMetricsFetcher(IRuntimeUtil runtimeUtil, IExportsHelper exportsHelper, IProfilerPathProvider profilerPathProvider)
        {
            _getStartupTimings = new Lazy<GetStartupTimingsDelegate>(() =>
            {
                var profilerDllPath = profilerPathProvider.ProfilerPath;
                // The profiler library exposes separate entry points for the .NET Framework CLR
                // and for CoreCLR, so the wrong name would not be found.
                var delegateName = runtimeUtil.NetFramework ? "ClrGetStartupTimings" : "CoreClrGetStartupTimings";
                try
                {
                    // Any exception from resolving the export is caught below and turned into a
                    // null delegate, so resolution never throws out of FetchMetrics.
                    var method = exportsHelper.GetExportedMethodPointer<GetStartupTimingsDelegate>(profilerDllPath, delegateName);
                    Logger.Debug($"GetStartupTimingsDelegate successfully populated for {delegateName}.");
                    return method;
                }
                catch (Exception e)
                {
                    Logger.Debug(e, $"Failed to setup GetStartupTimingsDelegate: {delegateName}");
                    return null;
                }
            }, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public AgentStartupTimings FetchMetrics()
        {
            if (_getStartupTimings == null)
            {
                Logger.Debug("GetStartupTimings delegate is null, unable to continue");
                return null;
            }

            // The null-conditional call gives an IntPtr? that is null when the delegate could not
            // be resolved; a zero pointer from the profiler is handled the same way.
            var startupTimingsHGlobal = _getStartupTimings.Value?.Invoke();
            if (startupTimingsHGlobal is null || startupTimingsHGlobal.Value == IntPtr.Zero)
            {
                Logger.Debug("GetStartupTimings delegate received a null response from the Profiler");
                return null;
            }
            // The string must be copied into managed memory before the BSTR is freed on the next
            // line; reversing the order would read released memory. This method takes ownership of
            // the returned BSTR and releases it.
            var startupTimingsXml = Marshal.PtrToStringBSTR(startupTimingsHGlobal.Value);
            Marshal.FreeBSTR(startupTimingsHGlobal.Value);

            // The lambda defers building the possibly long message until trace logging is actually
            // enabled.
            Logger.Trace(() => $"GetStartupTimings XML: '{startupTimingsXml}'");

            if (string.IsNullOrWhiteSpace(startupTimingsXml))
            {
                Logger.Warn("GetStartupTimings delegate received a null or empty xml string from the Profiler");
                return null;
            }

            try
            {
                using var _ = new ProtectScopeHelper(); // Don't allow Protect to interfere with reading XML values
                // XElement.Parse throws on malformed XML, which the catch below reports together
                // with the raw text.
                var startupTimingsXmlElement = XElement.Parse(startupTimingsXml);
                var startupTimings = new AgentStartupTimings
                {
                    FirstRequestTime = startupTimingsXmlElement.GetLongXElementValue("FirstRequestTime"),
                    ProfilerStartupTime = startupTimingsXmlElement.GetLongXElementValue("ProfilerStartupTime"),
                    SensorInitializationTime = startupTimingsXmlElement.GetLongXElementValue("SensorInitializationTime"),
                    ValidFirstRequestTime = startupTimingsXmlElement.GetBoolXElementValue("ValidFirstRequestTime"),
                    ValidProfilerStartupTime = startupTimingsXmlElement.GetBoolXElementValue("ValidProfilerStartupTime"),
                    ValidSensorInitializationTime = startupTimingsXmlElement.GetBoolXElementValue("ValidSensorInitializationTime"),
                };

                // Log seperate states of validity that __DO NOT__ imply overall success of entire metric generation
                if (startupTimings.ValidProfilerStartupTime)
                {
                    Logger.Debug(() => $"ProfilerStartupTime: {startupTimings.ProfilerStartupTime:N0} ms");
                }

                if (startupTimings.ValidSensorInitializationTime)
                {
                    Logger.Debug(() => $"SensorInitializationTime: {startupTimings.SensorInitializationTime:N0} ms");
                }

                if (startupTimings.ValidFirstRequestTime)
                {
                    Logger.Debug(() => $"FirstRequestTime: {startupTimings.FirstRequestTime:N0} ms");
                }
                
                // The result is returned even when some validity flags are false; the polling job
                // reads the flags to decide whether to ask again.
                return startupTimings;
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"GetStartupTimings XML was invalid: {startupTimingsXml}.");
            }

            return null;
        }

        /// <summary>
        /// Matches the native export: it takes no arguments and returns a pointer to a BSTR, or
        /// zero.
        /// </summary>
        private delegate IntPtr GetStartupTimingsDelegate();
    }
}
