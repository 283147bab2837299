/*
 * Resolves, once at construction, the full path of the native profiler library under the sensors
 * install directory for the current OS and process architecture, leaving ProfilerPath null when no
 * build exists for that combination.
 */
using DalteNo.Logs;
using DalteNo.Wrappers;
using System.IO;
using System.Runtime.InteropServices;

namespace DalteNo.Utilities
{
	public class ProfilerPathProvider : IProfilerPathProvider
	{
		private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(ProfilerPathProvider));

		public string ProfilerPath { get; }

		public ProfilerPathProvider(ITelrarioDirectoryProvider directoryProvider, IRuntimeUtil runtimeUtil)
		{
			var installDirectorySensors = directoryProvider.InstallDirectorySensors;

			// Any non-Linux OS takes the Windows branch, which has x86 and x64 builds; Linux has
			// x64 and Arm64, so for example Arm64 on Windows gives null.
			if (runtimeUtil.OsLinux)
			{
				ProfilerPath = runtimeUtil.ProcessArchitecture switch
				{
					Architecture.X64 => Path.Combine(installDirectorySensors, "runtimes/linux-x64/native/TelrarioProfiler.so"),
					Architecture.Arm64 => Path.Combine(installDirectorySensors, "runtimes/linux-arm64/native/TelrarioProfiler.so"),
					// Unknown architecture, no profiler available.
					_ => null
				};
			}
			else
			{
				ProfilerPath = runtimeUtil.ProcessArchitecture switch
				{
					Architecture.X86 => Path.Combine(installDirectorySensors, "runtimes\\win-x86\\native\\TelrarioProfiler.dll"),
					// CLR x64 => x64 profiler
					Architecture.X64 => Path.Combine(installDirectorySensors, "runtimes\\win-x64\\native\\TelrarioProfiler.dll"),
					// Unknown architecture, no profiler available.
					_ => null
				};
			}

			Logger.Debug(() => $"Resolved profiler path: '{ProfilerPath}'");
		}
	}
}
