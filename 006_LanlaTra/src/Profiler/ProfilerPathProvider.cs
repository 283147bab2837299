/*
 * Works out once, at construction, where the native profiler libraries live under the sensors
 * install directory. Windows defaults are two DLLs named by bitness. Linux replaces them with one
 * shared object and no 32-bit path. On .NET Core, an existing 'runtimes' subdirectory replaces
 * those defaults with paths under its platform folders, applying the same Linux rule; otherwise
 * the defaults stay and a warning is logged. ReJitInitializationException, which PolicyExporter
 * throws when the profiler rejects the policy, is also defined here.
 */
using System;
using System.IO;
using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;

namespace LanlaTra.Profiler
{
    public class ProfilerPathProvider : IProfilerPathProvider
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ProfilerPathProvider));

        public string Profiler32Path { get; }
        public string Profiler64Path { get; }

        public ProfilerPathProvider(ITelrarioDirectoryProvider directoryProvider, IRuntimeUtil runtimeUtil)
        {
            string sensorInstallPath = directoryProvider.InstallDirectorySensors;
            string profiler32Path = Path.Combine(sensorInstallPath, "TelrarioProfiler-32.dll");
            string profiler64Path = Path.Combine(sensorInstallPath, "TelrarioProfiler-64.dll");
            // A null 32-bit path means that on Linux only a 64-bit process can find a profiler.
            if (runtimeUtil.OsLinux)
            {
                profiler32Path = null;
                profiler64Path = Path.Combine(sensorInstallPath, "TelrarioProfiler.so");
            }

            if (runtimeUtil.NetCore)
            {
                // Example: on .NET Core for Windows with this folder present, the 64-bit path
                // becomes <sensors>\runtimes\win-x64\native\TelrarioProfiler.dll instead of
                // TelrarioProfiler-64.dll at the root.
                string runtimeDir = Path.Combine(sensorInstallPath, "runtimes");
                if (Directory.Exists(runtimeDir))
                {
                    // The Windows subpaths use backslashes and the Linux subpath uses forward
                    // slashes; Path.Combine only joins each one to the runtimes directory.
                    profiler32Path =
                        Path.Combine(runtimeDir, "win-x86\\native\\TelrarioProfiler.dll");
                    profiler64Path =
                        Path.Combine(runtimeDir, "win-x64\\native\\TelrarioProfiler.dll");
                    if (runtimeUtil.OsLinux)
                    {
                        profiler32Path = null;
                        profiler64Path =
                            Path.Combine(runtimeDir, "linux-x64/native/TelrarioProfiler.so");
                    }
                }
                else
                {
                    Logging.GlobalLogger.Warn("Runtime detected to be CoreCLR, but no runtime directory exists, using fallback " +
                                              "paths for profilers. This is informative only, no action is required.");
                }
            }

            // Both properties are get-only, so the paths stay fixed for this object's lifetime,
            // and a runtimes directory created later is not picked up.
            Profiler32Path = profiler32Path;
            Profiler64Path = profiler64Path;
            Logger.Debug(()=>  $"Resolved profiler paths. (Profiler32Path: '{Profiler32Path}', Profiler64Path: '{Profiler64Path}')");
        }
    }

    /// <summary>
    /// The attribute and the protected serialization constructor let this exception be serialized,
    /// for example across AppDomain boundaries.
    /// </summary>
    [Serializable]
    public class ReJitInitializationException : Exception
    {
        public ReJitInitializationException()
        {
        }

        public ReJitInitializationException(string message) 
            : base(message)
        {
        }

        public ReJitInitializationException(string message, Exception innerException) 
            : base(message, innerException)
        {
        }

        protected ReJitInitializationException(System.Runtime.Serialization.SerializationInfo info, 
            System.Runtime.Serialization.StreamingContext context) 
            : base(info,context)
        {
        }
    }
}
