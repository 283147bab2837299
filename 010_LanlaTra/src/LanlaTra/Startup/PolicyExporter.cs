/*
 * Picks the native profiler library matching the process bitness, looks up its exported
 * InitializeRejitProfiler function and passes it the policy's instrumentation XML followed by
 * configuration XML. If the export cannot be resolved, the error is logged and rethrown. If the
 * native call returns false, a ReJitInitializationException is thrown, so callers see both
 * failures as exceptions.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Policy;
using LanlaTra.Sensors.Utilities;
using System;
using System.Runtime.InteropServices;

namespace LanlaTra.Startup
{
    public class PolicyExporter : IPolicyExporter
    {
        private readonly IConfiguration _config;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IExportsHelper _exportsHelper;
        private readonly IProfilerPathProvider _profilerPathProvider;

        /// <summary>
        /// Assigned on each ExportPolicyToProfiler call just before it is invoked; nothing else
        /// reads it.
        /// </summary>
        private InitializeRejitProfilerDelegate _initializeRejitProfiler;

        public PolicyExporter(IConfiguration config, IRuntimeUtil runtimeUtil, IExportsHelper exportsHelper, IProfilerPathProvider profilerPathProvider)
        {
            _config = config;
            _runtimeUtil = runtimeUtil;
            _exportsHelper = exportsHelper;
            _profilerPathProvider = profilerPathProvider;
        }

        public void ExportPolicyToProfiler(AgentPolicy policy)
        {
            // A 64-bit process uses the 64-bit path and any other process uses the 32-bit path.
            string profilerPath = _runtimeUtil.X64BitProcess ? _profilerPathProvider.Profiler64Path : _profilerPathProvider.Profiler32Path;

            try
            {
                _initializeRejitProfiler = _exportsHelper.GetExportedMethodPointer<InitializeRejitProfilerDelegate>(profilerPath, "InitializeRejitProfiler");
            }
            catch (Exception e)
            {
                Logging.LogError($"{nameof(PolicyExporter)}.{nameof(ExportPolicyToProfiler)}: Could not initialize profiler. {e}");
                throw;
            }

            Logging.LogDebug(() => $"{nameof(ExportPolicyToProfiler)}: InitializeRejitProfilerDelegate successfully populated, calling InitializeRejitProfiler.");

            var instrumentationXml = policy.GetInstrumentationXml();
            // The two XML strings are joined by plain concatenation, with the instrumentation XML
            // first.
            bool rejitResult = _initializeRejitProfiler(instrumentationXml + ProfilerConfigUtil.GetTeamServerConfigXmlForProfiler(_config));

            Logging.LogDebug(() => $"{nameof(SensorsInitializer)}.{nameof(ExportPolicyToProfiler)} InitializeRejitProfiler result: {rejitResult}");

            // If rejit failed, throw exception so that the Sensors can fail gracefully:
            if (!rejitResult)
            {
                throw new ReJitInitializationException("InitializePolicyInProfiler ReJIT failed. Check profiler logs for ReJIT errors.");
            }
        }

        /// <summary>
        /// The argument is marshalled as LPWStr, a null-terminated UTF-16 string pointer, so the
        /// native export must take a wide-character string.
        /// </summary>
        private delegate bool InitializeRejitProfilerDelegate([MarshalAs(UnmanagedType.LPWStr)]string instrumentationXml);
    }
}
