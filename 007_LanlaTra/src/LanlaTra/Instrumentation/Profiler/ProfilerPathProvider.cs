/*
 * Works out, once and in the constructor, where the 32- and 64-bit profiler native libraries sit
 * under the sensor install directory, and exposes them as read-only properties. If a "runtimes"
 * subfolder exists, paths follow a per-platform native layout; otherwise flat file names directly
 * in the install directory are used. On Linux only a 64-bit path is produced. Only the folder's
 * existence is checked, never the library files themselves.
 */
using System.IO;
using DalteNo.Logs;
using DalteNo.Utilities;
using ILogger = NLog.ILogger;

namespace LanlaTra.Instrumentation.Profiler
{
    /// <inheritdoc />
    public class ProfilerPathProvider : IProfilerPathProvider
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProfilerPathProvider");

        /// <inheritdoc />
        public string Profiler32Path { get; }

        /// <inheritdoc />
        public string Profiler64Path { get; }

        /// <summary>
        /// Constructs a provider which will determine where profiler DLLs are stored on disk,
        /// using the given directory provider.
        /// </summary>
        /// <param name="directoryProvider">Provides .NET sensor dir path</param>
        /// <param name="runtimeUtil">Provides info about the host process</param>
        public ProfilerPathProvider(ITelrarioDirectoryProvider directoryProvider, IRuntimeUtil runtimeUtil)
        {

            var instrumentationDirectory = directoryProvider.InstallDirectorySensors;
            string profilerPath;
            string profiler32Path;
            string profiler64Path;
            var runtimesDirectory = Path.Combine(instrumentationDirectory, "runtimes");
            // This check alone picks the layout; for example, install dir C:\S with C:\S\runtimes
            // present gives C:\S\runtimes\win-x64\native\TelrarioProfiler.dll as the 64-bit path.
            if (Directory.Exists(runtimesDirectory))
            {
                profilerPath = runtimesDirectory;
                if (runtimeUtil.OsLinux)
                {
                    // Linux gets no 32-bit library, so Profiler32Path stays null and callers must
                    // handle that.
                    profiler32Path = null;
                    profiler64Path = Path.Combine(profilerPath, "linux-x64/native/TelrarioProfiler.so");
                }
                else
                {
                    // The backslashes are part of the literal, which suits this Windows-only
                    // branch.
                    profiler32Path = Path.Combine(profilerPath, "win-x86\\native\\TelrarioProfiler.dll");
                    profiler64Path = Path.Combine(profilerPath, "win-x64\\native\\TelrarioProfiler.dll");
                }
            }
            else
            {
                profilerPath = instrumentationDirectory;
                if (runtimeUtil.OsLinux)
                {
                    profiler32Path = null;
                    profiler64Path = Path.Combine(profilerPath, "TelrarioProfiler.so");
                }
                else
                {
                    profiler32Path = Path.Combine(profilerPath, "TelrarioProfiler-32.dll");
                    profiler64Path = Path.Combine(profilerPath, "TelrarioProfiler-64.dll");
                }
                // The warning is informational; the fallback paths are still assigned below.
                if(runtimeUtil.NetCore)
                {
                    Logger.Warn(
                        "Runtime detected to be CoreCLR, but no runtime directory exists, using fallback paths for profilers. This is informative only, no action is required.");
                }
            }
            Profiler32Path = profiler32Path;
            Profiler64Path = profiler64Path;
            // The lambda defers building the message until debug logging is enabled.
            Logger.Debug(() => $"Resolved profiler paths. (Profiler32Path: '{profiler32Path}', Profiler64Path: '{profiler64Path}')");
        }
    }
}
