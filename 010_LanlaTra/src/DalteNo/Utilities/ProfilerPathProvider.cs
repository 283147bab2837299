/*
 * Works out, once at construction, where the native profiler binary sits under the sensors install
 * directory, picking the file from the OS and process architecture. Linux supports x64 and Arm64
 * and uses a .so, while every non-Linux OS takes the Windows branch with x64 or x86 and a .dll.
 * Any other architecture leaves ProfilerPath null, so callers must check for null before using it.
 */
using System.IO;
using System.Runtime.InteropServices;
using DalteNo.Logs;
using NLog;

namespace DalteNo.Utilities
{
    public class ProfilerPathProvider : IProfilerPathProvider
    {
        public string ProfilerPath { get; }

        #region Logging

        private static readonly ILogger Logger = NLogManager.CreateLogger("ProfilerPathProvider");

        #endregion Logging

        public ProfilerPathProvider(ITelrarioDirectoryProvider directoryProvider, IRuntimeUtil runtimeUtil)
        {
            var filePath = directoryProvider.InstallDirectorySensors;
            // Only Linux is tested, so any non-Linux OS gets a Windows-style relative path and a
            // .dll name.
            if (runtimeUtil.OsLinux)
            {
                switch (runtimeUtil.ProcessArchitecture)
                {
                    case Architecture.X64:
                        ProfilerPath = Path.Combine(filePath, "runtimes/linux-x64/native/TelrarioProfiler.so");
                        break;
                    case Architecture.Arm64:
                        ProfilerPath = Path.Combine(filePath, "runtimes/linux-arm64/native/TelrarioProfiler.so");
                        break;
                    default:
                        // Null here means no profiler build exists for this OS and architecture
                        // pair.
                        ProfilerPath = null;
                        break;
                }
            }
            else
                switch (runtimeUtil.ProcessArchitecture)
                {
                    case Architecture.X64:
                        ProfilerPath = Path.Combine(filePath, @"runtimes\win-x64\native\TelrarioProfiler.dll");
                        break;
                    case Architecture.X86:
                        ProfilerPath = Path.Combine(filePath, @"runtimes\win-x86\native\TelrarioProfiler.dll");
                        break;
                    default:
                        ProfilerPath = null;
                        break;
                }
            // A null path appears in the log as '' because string interpolation renders null as
            // empty.
            Logger.Debug(() => $"Resolved profiler path: '{ProfilerPath}'");
        }
    }
}
