/*
 * Sends the instrumentation policy to the native profiler. It resolves an exported function from
 * the profiler library that matches the process bitness and the runtime, then calls it with one
 * string. That string is the policy's instrumentation XML followed by the settings fragment from
 * ProfilerConfigUtil. A false return becomes a ReJitInitializationException, and failures while
 * resolving the export are logged and rethrown unchanged.
 */
using System;
using System.Runtime.InteropServices;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Policy;
using LanlaTra.Sensors.Utilities;
using NLog;

namespace LanlaTra.Profiler
{
    public class PolicyExporter : IPolicyExporter
    {
        private readonly IConfiguration _config;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IExportsHelper _exportsHelper;
        private readonly IProfilerPathProvider _profilerPathProvider;
        /// <summary>
        /// The policy string is marshaled as a null-terminated UTF-16 pointer, and the returned
        /// bool reports whether the profiler accepted it.
        /// </summary>
        private delegate bool InitializeRejitProfilerDelegate([MarshalAs(UnmanagedType.LPWStr)] string instrumentationXml);

        public PolicyExporter(IConfiguration config, IRuntimeUtil runtimeUtil, IExportsHelper exportsHelper, IProfilerPathProvider profilerPathProvider)
        {
            _config = config;
            _runtimeUtil = runtimeUtil;
            _exportsHelper = exportsHelper;
            _profilerPathProvider = profilerPathProvider;
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PolicyExporter));

        public void ExportPolicyToProfiler(AgentPolicy policy)
        {
            // ProfilerPathProvider sets Profiler32Path to null on Linux, so there only the 64-bit
            // branch yields a path.
            string profilerPath = _runtimeUtil.X64BitProcess
                ? _profilerPathProvider.Profiler64Path
                : _profilerPathProvider.Profiler32Path;
            string methodName = _runtimeUtil.NetFramework
                ? "ClrInitializeRejitProfiler"
                : "CoreClrInitializeRejitProfiler";

            Logger.Trace($"Getting pointer for method '{methodName}' from '{profilerPath}'.");
            InitializeRejitProfilerDelegate dynMethod = GetMethodPointerDelegate(profilerPath, methodName);
            
            string policyXml = policy.GetInstrumentationXml();
            // The two documents are joined with no separator, so the '<config>' element follows
            // the policy XML immediately.
            var rejitSuccessful = dynMethod(policyXml + ProfilerConfigUtil.GetTeamServerConfigXmlForProfiler(_config));
            if (!rejitSuccessful)
            {
                throw new ReJitInitializationException(
                    $"Calling '{methodName}' for ReJIT failed. Check profiler logs for errors.");
            }
        }

        private InitializeRejitProfilerDelegate GetMethodPointerDelegate(string profilerPath, string exportName)
        {
            try
            {
                return _exportsHelper.GetExportedMethodPointer<InitializeRejitProfilerDelegate>(profilerPath, exportName);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to get exported method pointer.");
                throw;
            }
        }
    }
}
