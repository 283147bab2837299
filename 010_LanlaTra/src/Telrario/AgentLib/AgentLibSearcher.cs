/*
 * Builds the full path of the bundled native library from the executing assembly's directory,
 * choosing the runtimes subfolder by operating system, architecture and C library.
 */
using System.Runtime.InteropServices;
using System;
using System.IO;
using System.Reflection;

namespace Telrario.AgentLib
{
    public class AgentLibSearcher : IAgentLibSearcher
    {
        public string ResolveLibraryPath()
        {
            var currentDir = new FileInfo(Assembly
                                              .GetExecutingAssembly().
                                              Location).
                Directory.
                FullName;
            // The presence of /etc/alpine-release is taken to mean musl-based Linux, which selects
            // the linux-musl folders.
            var isMusl = File.Exists("/etc/alpine-release");

            // Guards are tried top to bottom. Windows picks x64 or x86 by process bitness, and
            // other non-Linux systems break out to the throw. Linux matches x64 or Arm64 by OS
            // architecture, and any other architecture also throws. Example: Alpine on Arm64 gives
            // runtimes/linux-musl-arm64/native/libtelrario_c.so.
            switch (true)
            {
                case var _ when RuntimeInformation.IsOSPlatform(OSPlatform.Windows):
                    return Environment.Is64BitProcess ? 
                           Path.Combine(currentDir, "runtimes", "win-x64", "native", "telrario_c.dll") : 
                           Path.Combine(currentDir, "runtimes", "win-x86", "native", "telrario_c.dll");
                case var _ 
                    when !RuntimeInformation.IsOSPlatform(OSPlatform.Linux):
                    break;
                case var _ 
                    when RuntimeInformation.OSArchitecture == Architecture.X64:
                    return isMusl ? Path.Combine(currentDir, "runtimes", "linux-musl-x64", "native", "libtelrario_c.so") : Path.Combine(currentDir, "runtimes", "linux-x64", "native", "libtelrario_c.so");
                case var _ 
                    when RuntimeInformation.OSArchitecture == Architecture.Arm64:
                    return isMusl ? Path.Combine(currentDir, "runtimes", "linux-musl-arm64", "native", "libtelrario_c.so") : Path.Combine(currentDir, "runtimes", "linux-arm64", "native", "libtelrario_c.so");
            }

            throw new AgentLibException("AgentLib is unsupported on this platform - " + RuntimeInformation.OSDescription);
        }
    }
}
