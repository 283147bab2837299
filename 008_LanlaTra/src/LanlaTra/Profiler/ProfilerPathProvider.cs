/*
 * Works out the on-disk paths of the 32-bit and 64-bit native profiler libraries under the sensors
 * install directory, once, at construction. It starts from Windows DLL names, switches to a single
 * shared object on Linux, and for .NET Core prefers the per-platform layout under runtimes when
 * that folder exists.
 */
using System.IO;
using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;

namespace LanlaTra.Profiler
{
	public class ProfilerPathProvider : IProfilerPathProvider
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("ProfilerPathProvider");

		public string Profiler32Path { get; }
		public string Profiler64Path { get; }

		public ProfilerPathProvider(ITelrarioDirectoryProvider directoryProvider, IRuntimeUtil runtimeUtil)
		{
			var root = directoryProvider.InstallDirectorySensors;

			string profiler32Path = Path.Combine(root, "TelrarioProfiler-32.dll");
			string profiler64Path = Path.Combine(root, "TelrarioProfiler-64.dll");

			// Linux only gets a 64-bit library, so the 32-bit path stays null there.
			if (runtimeUtil.OsLinux)
			{

				profiler32Path = null;
				profiler64Path = Path.Combine(root, "TelrarioProfiler.so");

			}

			// Example: .NET Core on Windows with root\runtimes present gives
			// root\runtimes\win-x64\native\TelrarioProfiler.dll as the 64-bit path. Without that
			// folder, the paths chosen earlier are kept.
			if (runtimeUtil.NetCore)
			{
				string runtimeDir = Path.Combine(root, "runtimes");

				if (Directory.Exists(runtimeDir))
				{

					if (runtimeUtil.OsLinux)
					{
						profiler32Path = null;
						profiler64Path = Path.Combine(runtimeDir, "linux-x64/native/TelrarioProfiler.so");
					}
					else
					{
						profiler32Path = Path.Combine(runtimeDir, "win-x86\\native\\TelrarioProfiler.dll");
						profiler64Path = Path.Combine(runtimeDir, "win-x64\\native\\TelrarioProfiler.dll");
					}

				}
				else
				{
					Logger.Warn(
					"Runtime detected to be CoreCLR, but no runtime directory exists, using fallback paths for profilers. This is informative only, no action is required."
					);
				}
			}

			Profiler32Path = profiler32Path;
			Profiler64Path = profiler64Path;

			Logger.Debug(() => "Resolved profiler paths. (Profiler32Path: '" + profiler32Path + "', Profiler64Path: '" + profiler64Path + "')");
		}
	}
}
