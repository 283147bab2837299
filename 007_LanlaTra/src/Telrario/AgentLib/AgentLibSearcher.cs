/*
 * Picks the native library file for the current OS and CPU from a runtimes/<rid>/native folder
 * next to the executing assembly, and throws AgentLibException when no branch matches.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Telrario.AgentLib
{
    public class AgentLibSearcher : IAgentLibSearcher
    {
        public string ResolveLibraryPath()
        {
            var currentDllParentDir =
                new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName;

            // Windows chooses between x64 and x86 by whether the process is 64-bit, not by the OS
            // architecture.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return Environment.Is64BitProcess
                    ? Path.Combine(currentDllParentDir, "runtimes", "win-x64", "native", "telrario_c.dll")
                    : Path.Combine(currentDllParentDir, "runtimes", "win-x86", "native", "telrario_c.dll");


            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // On Linux, the presence of /etc/alpine-release selects the musl builds instead of
                // the glibc ones.
                var isAlpine = File.Exists("/etc/alpine-release");

                if (RuntimeInformation.OSArchitecture == Architecture.X64)
                    return isAlpine
                        ? Path.Combine(currentDllParentDir, "runtimes", "linux-musl-x64", "native",
                            "libtelrario_c.so")
                        : Path.Combine(currentDllParentDir, "runtimes", "linux-x64", "native",
                            "libtelrario_c.so");

                // Linux architectures other than X64 and Arm64 fall through to the
                // unsupported-platform exception.
                if (RuntimeInformation.OSArchitecture == Architecture.Arm64)
                    return isAlpine
                        ? Path.Combine(currentDllParentDir, "runtimes", "linux-musl-arm64", "native",
                            "libtelrario_c.so")
                        : Path.Combine(currentDllParentDir, "runtimes", "linux-arm64", "native",
                            "libtelrario_c.so");
            }

            throw new AgentLibException("AgentLib is unsupported on this platform - " +
                                        RuntimeInformation.OSDescription);
        }
    }
}
