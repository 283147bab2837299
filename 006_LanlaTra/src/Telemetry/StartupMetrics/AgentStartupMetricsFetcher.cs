/*
 * Reads startup timings from the native profiler library by calling an exported function that
 * returns a BSTR holding XML, and parses that into AgentStartupTimings. The function pointer is
 * resolved lazily, on the first FetchMetrics call. Resolution picks the 64- or 32-bit library path
 * and the Framework or Core export name. A failed resolution is logged and cached as null, so
 * later calls return null without retrying. Each fetch returns null when the pointer, the returned
 * BSTR, its text or the XML parse fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using DalteNo.Telemetry.Models;
using DalteNo.Utilities;
using LanlaTra.Protect;
using LanlaTra.Profiler;
using LanlaTra.Sensors.Utilities;
using NLog;
using NLogManager = DalteNo.Logs.NLogManager;

namespace LanlaTra.Telemetry.StartupMetrics
{
    public class AgentStartupMetricsFetcher : IAgentStartupMetricsFetcher
    {
        static readonly ILogger Logger = NLogManager.CreateLogger("AgentStartupMetricsFetcher");
        /// <summary>
        /// ExecutionAndPublication runs the resolver only once, even when threads race. Its result,
        /// including null, is kept.
        /// </summary>
        readonly Lazy<GetStartupTimingsDelegate> _getStartupTimings;

        public AgentStartupMetricsFetcher(IRuntimeUtil runtimeUtil, IExportsHelper exportsHelper, IProfilerPathProvider profilerPathProvider)
        {
            _getStartupTimings = new Lazy<GetStartupTimingsDelegate>(() =>
            {
                // The bitness of the current process picks which library the export is looked up
                // in.
                var profilerPath = runtimeUtil.X64BitProcess ? profilerPathProvider.Profiler64Path : profilerPathProvider.Profiler32Path;
                var staleMethodName = runtimeUtil.NetFramework ? "ClrGetStartupTimings" : "CoreClrGetStartupTimings";

                try
                {
                    var getStartupTimings = exportsHelper.GetExportedMethodPointer<GetStartupTimingsDelegate>(profilerPath, staleMethodName);

                    Logger.Debug($"{nameof(GetStartupTimingsDelegate)} successfully populated for {staleMethodName}.");
                    return getStartupTimings;
                }
                catch (Exception e)
                {
                    Logger.Debug(e, $"Failed to setup {nameof(GetStartupTimingsDelegate)}: {staleMethodName}");
                    return null;
                }
            }, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public AgentStartupTimings FetchMetrics()
        {
            // The first access to Value here runs the resolution.
            if (_getStartupTimings?.Value == null)
            {
                Logger.Debug("GetStartupTimings delegate is null, unable to continue");
                return null;
            }

            // Calls into native code. The caller must free the returned BSTR.
            var startupTimingsPtr = _getStartupTimings.Value();

            if (startupTimingsPtr == IntPtr.Zero)
            {
                Logger.Debug("GetStartupTimings delegate received a null response from the Profiler");
                return null;
            }

            // The text is copied into a managed string before FreeBSTR releases the native memory;
            // reversing these two lines would read freed memory.
            string startupTimingsXml = Marshal.PtrToStringBSTR(startupTimingsPtr);
            Marshal.FreeBSTR(startupTimingsPtr);

            Logger.Trace(() => $"GetStartupTimings XML: '{startupTimingsXml}'");

            // Whitespace-only text is rejected too.
            if (string.IsNullOrWhiteSpace(startupTimingsXml))
            {
                Logger.Warn("GetStartupTimings delegate received a null or empty xml string from the Profiler");
                return null;
            }

            try
            {
                // The helper's scope is disposed when the block is left, including when parsing
                // throws.
                using (new ProtectScopeHelper())
                {
                    var xmlDoc = XElement.Parse(startupTimingsXml);

                    // The Valid* flags tell which of the three times are meaningful.
                    var startupTimings = new AgentStartupTimings
                    {
                        FirstRequestTime = XmlUtils.GetLongXElementValue(xmlDoc, "FirstRequestTime"),
                        ProfilerStartupTime = XmlUtils.GetLongXElementValue(xmlDoc, "ProfilerStartupTime"),
                        SensorInitializationTime = XmlUtils.GetLongXElementValue(xmlDoc, "SensorInitializationTime"),

                        ValidFirstRequestTime = XmlUtils.GetBoolXElementValue(xmlDoc, "ValidFirstRequestTime"),
                        ValidProfilerStartupTime = XmlUtils.GetBoolXElementValue(xmlDoc, "ValidProfilerStartupTime"),
                        ValidSensorInitializationTime = XmlUtils.GetBoolXElementValue(xmlDoc, "ValidSensorInitializationTime")
                    };

                    // Only times flagged valid are logged. N0 adds group separators, e.g. 12345 is
                    // shown as "12,345 ms" in an English culture.
                    if(startupTimings.ValidProfilerStartupTime)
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

                    return startupTimings;
                }
            }
            catch (Exception e)
            {
                // Malformed XML is logged with its raw text, and the method falls through to
                // return null.
                Logger.Warn(e, $"GetStartupTimings XML was invalid: {startupTimingsXml}.");
            }

            return null;
        }

        /// <summary>
        /// Matches the native export, which takes no arguments and returns a pointer to a BSTR.
        /// </summary>
        private delegate IntPtr GetStartupTimingsDelegate();
    }
}
