/*
 * Works out the native profiler library paths once, in the constructor. By default the 32- and
 * 64-bit Windows DLLs sit in the sensors install directory. On Linux the 32-bit path is null and
 * the 64-bit path names the .so file. Under .NET Core, when a runtimes subfolder exists, both
 * paths move into its runtime-specific native folders. Otherwise the defaults stay and a warning
 * is logged.
 */
using System.IO;
using DalteNo.Logs;
using DalteNo.Logs.Interfaces;
using DalteNo.Utilities;
using LanlaTra.Sensors.Utilities;
using NLog;
using Prolog.Utils.Utilities;

namespace LanlaTra.Startup
{
	public class ProfilerPathProvider : IProfilerPathProvider
	{
		public string Profiler32Path { get; }

		public string Profiler64Path { get; }

		public ProfilerPathProvider(ITelrarioDirectoryProvider directoryProvider, IRuntimeUtil runtimeUtil)
		{
			var assemblyInstallDir = directoryProvider.InstallDirectorySensors;
			
			var profiler32Path = Path.Combine(assemblyInstallDir, "TelrarioProfiler-32.dll");
			var profiler64Path = Path.Combine(assemblyInstallDir, "TelrarioProfiler-64.dll");

			// Linux gets only a 64-bit library, so the 32-bit path is set to null.
			if (runtimeUtil.OsLinux)
			{
				profiler32Path = null;
				profiler64Path = Path.Combine(assemblyInstallDir, "TelrarioProfiler.so");
			}

			if (runtimeUtil.NetCore)
			{
				var runtimesDir = Path.Combine(assemblyInstallDir, "runtimes");
				if (Directory.Exists(runtimesDir))
				{
					// These Windows paths use backslashes; on Linux they are replaced just below
					// with forward-slash paths.
					profiler64Path = Path.Combine(runtimesDir, @"win-x64\native\TelrarioProfiler.dll");
					profiler32Path = Path.Combine(runtimesDir, @"win-x86\native\TelrarioProfiler.dll");

					// This Linux override is needed because the Windows runtime paths above were
					// assigned unconditionally.
					if (runtimeUtil.OsLinux)
					{
						profiler64Path = Path.Combine(runtimesDir, "linux-x64/native/TelrarioProfiler.so");
						profiler32Path = null;
					}
				}
				else
				{
					Logging.LogWarning("Runtime detected to be CoreCLR, but no runtime directory exists, using fallback paths for profilers. This is informative only, no action is required.");
				}
			}

			this.Profiler32Path = profiler32Path;
			this.Profiler64Path = profiler64Path;

			// The lambdas capture the final local values, so the logged paths match the
			// properties.
			Logging.LogDebug(() => $"ProfilerPathProvider profiler32Path: {profiler32Path}");
			Logging.LogDebug(() => $"ProfilerPathProvider profiler64Path: {profiler64Path}");
		}
	}
}
