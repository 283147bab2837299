/*
 * Periodically asks the native profiler which assemblies are loaded in this AppDomain and passes
 * each new or updated one to the application activity tracker. The constructor picks the 32-bit or
 * 64-bit profiler path from configuration to match the process, resolves its exported
 * GetLibraryInfo function and registers GetLibrariesFromProfiler as the job delegate. Each
 * background tick adds its elapsed milliseconds to a running sum, and the profiler is queried only
 * once that sum passes the activity interval.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using LanlaTra.ApplicationActivity;
using LanlaTra.Protect;
using LanlaTra.Sensors.Utilities;
using NLog;
using System;
using System.Runtime.InteropServices;

namespace LanlaTra.BackgroundJobs
{
	public class GetLibrariesFromProfilerJob : SimpleSensorBackgroundJob
	{
		private readonly IApplicationActivityTracker applicationActivityTracker;
		private readonly IRuntimeUtil runtimeUtil;
		private readonly IExportsHelper exportsHelper;
		private readonly GetLibraryInfo clrExportMethod;
		private readonly int activityIntervalMs;
		private int elapsedSum;

		public GetLibrariesFromProfilerJob(IConfiguration config,
			IApplicationActivityTracker applicationActivityTracker,
			IRuntimeUtil runtimeUtil,
			IExportsHelper exportsHelper)
			: base(SensorBackgroundJobType.GetLibrariesFromProfiler)
		{
			// Defaults to 30 000 ms; a positive configured value replaces it, while zero or a
			// negative value keeps the default.
			this.activityIntervalMs = (int)TimeSpan.FromSeconds(30).TotalMilliseconds;
			this.applicationActivityTracker = applicationActivityTracker;
			this.runtimeUtil = runtimeUtil;
			this.exportsHelper = exportsHelper;

			// In unit test context the constructor stops here, leaving no delegate and no export
			// pointer.
			if (config.GetBoolValue("agent.dotnet.secret.is_unit_test_context"))
				return;

			DelegateMethod = GetLibrariesFromProfiler;

			int configActivityIntervalMs = config.GetIntValue("agent.dotnet.secret.library_activity_interval_ms");
			if (configActivityIntervalMs > 0)
				activityIntervalMs = configActivityIntervalMs;

			string profiler32Path = config.GetStringValue("agent.dotnet.secret.profiler32_path");
			string profiler64Path = config.GetStringValue("agent.dotnet.secret.profiler64_path");
			string profilerPath = runtimeUtil.X64BitProcess ? profiler64Path : profiler32Path;

			Logging.LogDebug(() =>
				$"Setting up library collection job from: '{profilerPath}'.  " +
				$"AppDomain [{AppDomain.CurrentDomain.Id}]: {AppDomain.CurrentDomain.FriendlyName}");

			try
			{
				clrExportMethod = exportsHelper.GetExportedMethodPointer<GetLibraryInfo>(profilerPath, "GetLibraryInfo");
				Logging.LogDebug(() => $"Successfully initialized Library export delegates");
			}
			catch (Exception ex)
			{
				Logging.LogError($"{nameof(GetLibrariesFromProfilerJob)}: Could not setup library collection job. {ex}");
				// Rethrown, so no job object is created without a resolved export.
				throw;
			}
		}

		private void GetLibrariesFromProfiler(int elapsedMilliseconds)
		{
			elapsedSum += elapsedMilliseconds;

			// Example: with a 30 000 ms interval and ticks of about 1 000 ms, the sum passes 30
			// 000 after about 31 ticks; until then each call only accumulates time.
			if (elapsedSum <= activityIntervalMs)
				return;

			string appDomainName = AppDomain.CurrentDomain.FriendlyName;
			IntPtr assembliesPtr = clrExportMethod(appDomainName);

			string libraryJson = null;
			if (assembliesPtr != IntPtr.Zero)
			{
				// The profiler returns a BSTR, which is copied into a managed string and then
				// freed, so the native memory is released on every call that gets one.
				libraryJson = Marshal.PtrToStringBSTR(assembliesPtr);
				Marshal.FreeBSTR(assembliesPtr);
			}

			if (!String.IsNullOrEmpty(libraryJson))
			{
				Logging.LogVerbose(() => $"{nameof(GetLibrariesFromProfilerJob)}: Got library data: {libraryJson}");
				using (new ProtectScopeHelper())
				{
					// The text is deserialized as XML into an AssemblyUpdate; when Assemblies is
					// null, nothing is forwarded.
					AssemblyUpdate assemblyUpdate = XmlUtils.XmlDeserializeFromString<AssemblyUpdate>(libraryJson);
					if (assemblyUpdate.Assemblies != null)
					{
						Logging.LogVerbose(() =>
							$"Received {assemblyUpdate.Assemblies.Length} new or updated libraries from " +
							$"profiler for appDomain:{appDomainName}.");

						AssemblyUpdateAssembly[] assemblies = assemblyUpdate.Assemblies;
						for (var i = 0; i < assemblies.Length; i++)
						{
							AssemblyUpdateAssembly assembly = assemblies[i];
							applicationActivityTracker.Assemblies.OnAssemblyUpdate(assembly);
						}
					}
				}
			}

			// The sum resets after each query, even one that returned nothing; if an exception
			// escapes above, the reset is skipped and the next tick queries again.
			elapsedSum = 0;
		}

		private delegate IntPtr GetLibraryInfo([MarshalAs(UnmanagedType.LPWStr)] string domain);
	}
}
