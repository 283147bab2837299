/*
 * Reads agent startup timings from a native profiler library through an exported function and
 * turns the XML it returns into an AgentStartupTimings. The constructor only sets up a thread-safe
 * Lazy, so the export is resolved on the first FetchMetrics call and never earlier. If resolution
 * fails the Lazy caches a null delegate, and every later call returns null without retrying.
 * FetchMetrics invokes the function, copies and frees the returned BSTR, parses the XML inside a
 * ProtectScopeHelper scope, and logs each timing whose Valid flag is set. A missing, empty or
 * unparsable result gives null.
 */
using DalteNo.Logs;
using DalteNo.Product.Protect;
using DalteNo.Telemetry.Models;
using DalteNo.Utilities;
using LanlaTra.Instrumentation.Profiler;
using NLog;
using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace LanlaTra.Telemetry.StartupMetrics
{
    public class AgentStartupMetricsFetcher : IAgentStartupMetricsFetcher
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AgentStartupMetricsFetcher");

        /// <summary>
        /// Its Value is null when the export could not be resolved; FetchMetrics checks for that
        /// before invoking.
        /// </summary>
        private readonly Lazy<GetStartupTimingsDelegate> _getStartupTimings;

        public AgentStartupMetricsFetcher(IRuntimeUtil runtimeUtil, IExportsHelper exportsHelper, IProfilerPathProvider profilerPathProvider)
        {
            // The true argument makes the Lazy thread-safe, so concurrent first calls run the
            // factory once and share its result.
            _getStartupTimings = new Lazy<GetStartupTimingsDelegate>(() =>
            {
                return PopulateGetStartupTimings();

                GetStartupTimingsDelegate PopulateGetStartupTimings()
                {
                    var path = profilerPathProvider.ProfilerPath;
                    // The export name depends on the runtime: .NET Framework processes use the Clr
                    // export and others the CoreClr one.
                    var export = runtimeUtil.NetFramework ? "ClrGetStartupTimings" : "CoreClrGetStartupTimings";
                    try
                    {
                        var result = exportsHelper.GetExportedMethodPointer<GetStartupTimingsDelegate>(path, export);
                        Logger.Debug("GetStartupTimingsDelegate successfully populated for " + export + ".");
                        return result;
                    }
                    catch (Exception e)
                    {
                        // Returning null rather than rethrowing lets the Lazy cache a null
                        // delegate instead of an exception.
                        Logger.Debug(e, "Failed to setup GetStartupTimingsDelegate: " + export);
                        return null;
                    }
                }
            }, true);
        }

        public AgentStartupTimings FetchMetrics()
        {
            if (_getStartupTimings == null)
            {
                Logger.Debug("GetStartupTimings delegate is null, unable to continue");
                return null;
            }

            string startupTimingsXml;
            // A null delegate yields a null result through ?., and a zero pointer means the
            // profiler returned no string; both end in null.
            var result = _getStartupTimings.Value?.Invoke();
            if (result == null || result.Value == 0)
            {
                Logger.Debug("GetStartupTimings delegate received a null response from the Profiler");
                return null;
            }
            else
            {
                // The string is copied to managed memory before FreeBSTR, because the code treats
                // the BSTR as owned by the caller and must release it on each successful call.
                startupTimingsXml = Marshal.PtrToStringBSTR(result.Value);
                Marshal.FreeBSTR(result.Value);
            }

            // The lambda defers building the message, which may hold the whole XML, until Trace is
            // enabled.
            Logger.Trace(() => $"GetStartupTimings XML: '{startupTimingsXml}'");

            if (string.IsNullOrWhiteSpace(startupTimingsXml))
            {
                Logger.Warn("GetStartupTimings delegate received a null or empty xml string from the Profiler");
                return null;
            }

            try
            {
                // The scope is disposed on leaving the block, whether parsing succeeds or throws.
                using (new ProtectScopeHelper())
                {
                    var xmlDoc = XElement.Parse(startupTimingsXml);
                    var startupTimings = new AgentStartupTimings
                    {
                        FirstRequestTime = XmlUtils.GetLongXElementValue(xmlDoc, "FirstRequestTime"),
                        ProfilerStartupTime = XmlUtils.GetLongXElementValue(xmlDoc, "ProfilerStartupTime"),
                        SensorInitializationTime = XmlUtils.GetLongXElementValue(xmlDoc, "SensorInitializationTime"),
                        ValidFirstRequestTime = XmlUtils.GetBoolXElementValue(xmlDoc, "ValidFirstRequestTime"),
                        ValidProfilerStartupTime = XmlUtils.GetBoolXElementValue(xmlDoc, "ValidProfilerStartupTime"),
                        ValidSensorInitializationTime = XmlUtils.GetBoolXElementValue(xmlDoc, "ValidSensorInitializationTime")
                    };

                    // Only timings marked valid are logged; N0 adds group separators, so 12345
                    // prints as 12,345 under an English culture.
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

                    return startupTimings;
                }
            }
            catch (Exception e)
            {
                // Any parse or read failure is logged with the raw XML and falls through to the
                // final null.
                Logger.Warn(e, $"GetStartupTimings XML was invalid: {startupTimingsXml}.");
            }

            return null;
        }

        /// <summary>
        /// Takes no arguments and returns a native BSTR pointer, with zero meaning no data.
        /// </summary>
        private delegate nint GetStartupTimingsDelegate();
    }
}
