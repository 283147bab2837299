/*
 * Hands an agent policy to the native profiler library. It picks the 32- or 64-bit profiler path
 * from the process bitness and resolves the library's exported InitializeRejitProfiler function as
 * a delegate. It then calls that function with the policy's instrumentation XML followed by the
 * team server configuration XML. A failure to resolve the export is logged and rethrown. A false
 * result from the native call becomes a ReJitInitializationException.
 */
using System;
using System.Runtime.InteropServices;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Logs.Interfaces;
using DalteNo.Logs.Utilities;
using DalteNo.Utilities;
using LanlaTra.Policy;
using LanlaTra.ProfilerManaged;
using LanlaTra.Sensors.Utilities;
using NLog;
using Prolog.Utils.Utilities;

namespace LanlaTra.Startup
{
	public class PolicyExporter : IPolicyExporter
	{
		private readonly IConfiguration _config;
		private readonly IRuntimeUtil _runtimeUtil;
		private readonly IExportsHelper _exportsHelper;
		private readonly IProfilerPathProvider _profilerPathProvider;
		/// <summary>
		/// Resolved again on every ExportPolicyToProfiler call; any previous delegate is
		/// overwritten.
		/// </summary>
		private InitializeRejitProfilerDelegate _initializeRejitProfiler;

		/// <summary>
		/// The string crosses into native code as a null-terminated UTF-16 string because of the
		/// LPWStr marshalling.
		/// </summary>
		private delegate bool InitializeRejitProfilerDelegate([MarshalAs(UnmanagedType.LPWStr)] string instrumentationXml);

		public PolicyExporter(IConfiguration config, IRuntimeUtil runtimeUtil, IExportsHelper exportsHelper, IProfilerPathProvider profilerPathProvider)
		{
			this._config = config;
			this._runtimeUtil = runtimeUtil;
			this._exportsHelper = exportsHelper;
			this._profilerPathProvider = profilerPathProvider;
		}

		public void ExportPolicyToProfiler(AgentPolicy policy)
		{
			var profilerLibraryPath = this._runtimeUtil.X64BitProcess ? this._profilerPathProvider.Profiler64Path : this._profilerPathProvider.Profiler32Path;

			try
			{
				this._initializeRejitProfiler = this._exportsHelper.GetExportedMethodPointer<InitializeRejitProfilerDelegate>(profilerLibraryPath, "InitializeRejitProfiler");
			}
			catch (Exception e)
			{
				Logging.LogError($"{nameof(PolicyExporter)}.{nameof(ExportPolicyToProfiler)}: Could not initialize profiler. {e}");
				// A bare throw keeps the original exception and its stack trace after logging.
				throw;
			}

			Logging.LogDebug(() => "ExportPolicyToProfiler: InitializeRejitProfilerDelegate successfully populated, calling InitializeRejitProfiler.");

			// get rejit policy
			var rejitPolicy = policy.GetInstrumentationXml();

			// The two XML strings are joined directly, policy first, into the single argument the
			// native function takes.
			var rejitResult = this._initializeRejitProfiler(rejitPolicy + ProfilerConfigUtil.GetTeamServerConfigXmlForProfiler(this._config));

			Logging.LogDebug(() => $"{nameof(SensorsInitializer)}.{nameof(ExportPolicyToProfiler)} InitializeRejitProfiler result: {rejitResult}");

			// The native function signals failure only through its boolean result, so false is
			// turned into an exception here.
			if (!rejitResult)
			{
				throw new ReJitInitializationException("InitializePolicyInProfiler ReJIT failed. Check profiler logs for ReJIT errors.");
			}
		}
	}
}
