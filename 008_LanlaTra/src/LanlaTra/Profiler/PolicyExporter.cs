/*
 * Loads the native profiler library that matches the process bitness, finds the ReJIT
 * initialization export for the current runtime, and calls it with the policy's instrumentation
 * XML. The profiler settings XML is appended to that string. A false return becomes a
 * ReJitInitializationException, and a failed lookup is logged and then rethrown.
 */
using System;
using System.Runtime.InteropServices;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra.Policy;
using LanlaTra.Sensors.Utilities;
using NLog;

namespace LanlaTra.Profiler
{
	public class PolicyExporter : IPolicyExporter
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("PolicyExporter");

		/// <summary>
		/// The string is marshalled as a null-terminated UTF-16 wide string. The bool return uses
		/// the default 4-byte Win32 BOOL marshalling.
		/// </summary>
		delegate bool InitializeRejitProfilerDelegate([MarshalAs(UnmanagedType.LPWStr)] string instrumentationXml);

		private readonly IConfiguration _config;
		private readonly IRuntimeUtil _runtimeUtil;
		private readonly IExportsHelper _exportsHelper;
		private readonly IProfilerPathProvider _profilerPathProvider;

		public PolicyExporter(
			IConfiguration config,
			IRuntimeUtil runtimeUtil,
			IExportsHelper exportsHelper,
			IProfilerPathProvider profilerPathProvider
		)
		{
			_config = config;
			_runtimeUtil = runtimeUtil;
			_exportsHelper = exportsHelper;
			_profilerPathProvider = profilerPathProvider;
		}

		/// <summary>
		/// Exports an <see cref="AgentPolicy"/> to the profiler.
		/// This operation will call the <c>ClrInitializeRejitProfiler</c> or <c>CoreClrInitializeRejitProfiler</c> method exported by the profiler DLL.
		/// </summary>
		/// <param name="policy">Policy to export to the profiler</param>
		public void ExportPolicyToProfiler(AgentPolicy policy)
		{
			var profilerPath = _runtimeUtil.X64BitProcess
				? _profilerPathProvider.Profiler64Path
				: _profilerPathProvider.Profiler32Path;

			var exportName = _runtimeUtil.NetFramework
				? "ClrInitializeRejitProfiler"
				: "CoreClrInitializeRejitProfiler";

			Logger.Trace("Getting pointer for method '" + exportName + "' from '" + profilerPath + "'.");

			var initializeMethod = GetMethodPointerDelegate(profilerPath, exportName);
			var instrumentationXml = policy.GetInstrumentationXml();
			// The two XML documents are concatenated directly, with no separator, into the single
			// string the export receives.
			var initializedSuccessfully = initializeMethod(instrumentationXml + ProfilerConfigUtil.GetTeamServerConfigXmlForProfiler(_config));

			if (!initializedSuccessfully)
			{
				throw new ReJitInitializationException(
					"Calling '" + exportName + "' for ReJIT failed. Check profiler logs for errors."
				);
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
				// A bare throw keeps the original exception and its stack trace after logging.
				throw;
			}
		}
	}
}
