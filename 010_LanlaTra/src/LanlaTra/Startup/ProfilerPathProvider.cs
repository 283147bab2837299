/*
 * Works out, once at construction, where the 32-bit and 64-bit native profiler libraries live
 * under the sensors install directory. Windows DLL names are set first. Linux replaces them with a
 * single .so path and a null 32-bit path. On .NET Core, an existing runtimes subdirectory
 * overrides both with per-platform native paths.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using System.IO;

namespace LanlaTra.Startup
{
    public class ProfilerPathProvider : IProfilerPathProvider
    {
        public ProfilerPathProvider(ITelrarioDirectoryProvider directoryProvider, IRuntimeUtil runtimeUtil)
        {
            var sensorsDirPath = directoryProvider.InstallDirectorySensors;
            string profiler32Path, profiler64Path;
            profiler32Path = Path.Combine(sensorsDirPath, "TelrarioProfiler-32.dll");
            profiler64Path = Path.Combine(sensorsDirPath, "TelrarioProfiler-64.dll");
            if (runtimeUtil.OsLinux)
            {
                // Profiler32Path not supported on Linux, MUST BE NULL.
                profiler32Path = null;
                profiler64Path = Path.Combine(sensorsDirPath, "TelrarioProfiler.so");
            }
            // Example: on .NET Core on Windows with runtimes present, the 64-bit path becomes
            // <sensors>\runtimes\win-x64\native\TelrarioProfiler.dll; without runtimes, the
            // earlier TelrarioProfiler-64.dll path stays.
            if (runtimeUtil.NetCore)
            {
                var frameworkRootDir = Path.Combine(sensorsDirPath, "runtimes");

                if (!Directory.Exists(frameworkRootDir))
                {
                    Logging.LogWarning("Runtime detected to be CoreCLR, but no runtime directory exists, using fallback paths for profilers. This is informative only, no action is required.");
                }
                else
                {
                    if (runtimeUtil.OsWindows)
                    {
                        profiler32Path = Path.Combine(frameworkRootDir, @"win-x86\native\TelrarioProfiler.dll");
                        profiler64Path = Path.Combine(frameworkRootDir, @"win-x64\native\TelrarioProfiler.dll");
                    }
                    else if (runtimeUtil.OsLinux)
                    {
                        // Profiler32Path not supported on Linux, MUST BE NULL.
                        profiler32Path = null;
                        // Forward slashes are used here so the combined path is valid on Linux.
                        profiler64Path = Path.Combine(frameworkRootDir, @"linux-x64/native/TelrarioProfiler.so");
                    }
                }
            }
            Profiler32Path = profiler32Path;
            Profiler64Path = profiler64Path;

            Logging.LogDebug(() => "ProfilerPathProvider profiler32Path: " + profiler32Path);
            Logging.LogDebug(() => "ProfilerPathProvider profiler64Path: " + profiler64Path);
        }

        public string Profiler32Path { get; }
        public string Profiler64Path { get; }
    }
}
