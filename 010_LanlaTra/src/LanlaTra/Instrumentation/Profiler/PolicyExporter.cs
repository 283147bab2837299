/*
 * Sends the instrumentation policy to the native profiler. ExportPolicyToProfiler resolves the
 * profiler's rejit-initialization export through IExportsHelper. It then joins the policy XML and
 * a small config document and passes the result in one call. A null profiler path or a false
 * return ends in ReJitInitializationException, and a failed lookup rethrows its own error.
 * ProfilerConfigUtil builds the config part, which carries the logger level.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using System.Xml.Serialization;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Instrumentation.Policy;
using NLog;

namespace LanlaTra.Instrumentation.Profiler
{
    public class PolicyExporter : IPolicyExporter
    {
        private readonly IConfiguration _config;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IExportsHelper _exportsHelper;
        private readonly IProfilerPathProvider _profilerPathProvider;

        private static readonly ILogger Logger = NLogManager.CreateLogger("PolicyExporter");

        public PolicyExporter(IConfiguration config,
                              IRuntimeUtil runtimeUtil,
                              IExportsHelper exportsHelper,
                              IProfilerPathProvider profilerPathProvider)
        {
            _config = config;
            _runtimeUtil = runtimeUtil;
            _exportsHelper = exportsHelper;
            _profilerPathProvider = profilerPathProvider;
        }

        public void ExportPolicyToProfiler(AgentPolicy policy)
        {
            var profilerPath = _profilerPathProvider.ProfilerPath;
            var exportName = _runtimeUtil.NetFramework ? "ClrInitializeRejitProfiler" : "CoreClrInitializeRejitProfiler";

            // This is logged before the null check, so a null path still appears in the trace
            // output.
            Logger.Trace($"Getting pointer for method '{exportName}' from '{profilerPath}'.");

            if (profilerPath == null)
            {
                throw new ReJitInitializationException("Could not get exported method pointer, profiler path is null.");
            }

            var initializeRejitProfilerDelegate =
                GetMethodPointerDelegate(profilerPath, exportName);

            var policyXml = policy.GetInstrumentationXml();
            // The two XML strings are joined with nothing between them, so the profiler receives
            // the policy markup immediately followed by the config element.
            if (!initializeRejitProfilerDelegate(policyXml + ProfilerConfigUtil.GetTeamServerConfigXmlForProfiler(_config)))
            {
                throw new ReJitInitializationException($"Calling '{exportName}' for ReJIT failed. Check profiler logs for errors.");
            }
        }

        /// <summary>
        /// With no MarshalAs on the return, bool is marshaled as a 4-byte BOOL, so any nonzero
        /// result counts as success.
        /// </summary>
        private delegate bool InitializeRejitProfilerDelegate(
            [MarshalAs(UnmanagedType.LPWStr)] string instrumentationXml);

        private InitializeRejitProfilerDelegate GetMethodPointerDelegate(
            string profilerPath,
            string exportName)
        {
            try
            {
                return _exportsHelper.GetExportedMethodPointer<InitializeRejitProfilerDelegate>(
                    profilerPath,
                    exportName);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to get exported method pointer.");
                // The error is logged and rethrown unchanged, so callers see the original
                // exception type rather than ReJitInitializationException.
                throw;
            }
        }
    }

    /// <summary>
    /// The XmlType names match the elements that GetTeamServerConfigXmlForProfiler writes by hand
    /// with XElement rather than XmlSerializer.
    /// </summary>
    [XmlType("setting")]
    public class ConfigSetting
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }
    }

    [XmlType("config")]
    public class ProfilerConfig
    {
        [XmlArray("settings")]
        public System.Collections.Generic.List<ConfigSetting> Settings { get; set; }
    }

    public static class ProfilerConfigUtil
    {
        /// <summary>
        /// With a configuration, the result is a single-line config element holding a settings
        /// element with one setting named agent.logger.level. With null, it is a config element
        /// with an empty settings element. No XML declaration is included, and a null logger level
        /// makes the XAttribute constructor throw.
        /// </summary>
        public static string GetTeamServerConfigXmlForProfiler(IConfiguration config)
        {
            var profilerConfig = new ProfilerConfig {Settings = new System.Collections.Generic.List<ConfigSetting>()};
            if (config != null)
            {
                profilerConfig.Settings.Add(new ConfigSetting
                {
                    Name = "agent.logger.level", Value = config.GetStringValue("agent.logger.level")
                });
            }

            var document = new XDocument(new XElement("config",
                new XElement("settings",
                    profilerConfig.Settings.Select(setting =>
                        new XElement("setting",
                            new XAttribute("name", setting.Name),
                            new XAttribute("value", setting.Value))))));

            return document.ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>
    /// Thrown when the profiler path is null or the rejit initialization call returns false. The
    /// protected constructor supports serialization.
    /// </summary>
    [Serializable]
    public class ReJitInitializationException : Exception
    {
        public ReJitInitializationException() {}

        public ReJitInitializationException(string message) : base(message) {}

        public ReJitInitializationException(string message,
                                            Exception innerException) : base(message, innerException) {}

        protected ReJitInitializationException(System.Runtime.Serialization.SerializationInfo info,
                                               System.Runtime.Serialization.StreamingContext context) : base(info, context) {}
    }
}
