using System.Runtime.InteropServices;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Facts about the runtime, operating system and host. The NetCore and NetFramework flags
    /// describe the current execution, and the architecture properties distinguish the operating
    /// system from the process, which may differ, for example a 32-bit process on a 64-bit OS. The
    /// String variants give the same values as text for reporting.
    /// </summary>
    public interface IRuntimeUtil
    {
        /// <summary>
        /// Whether or not the process is running as inside an Azure Function environment.
        /// </summary>
        bool AzureEnvironment { get; }

        /// <summary>
        /// Whether or not the process is inside an IIS process and not inside a IIS worker process.
        /// </summary>
        bool IisOnly { get; }

        /// <summary>
        /// Whether the service is currently installed and running.
        /// </summary>
        bool InsideAgentService { get; }
        
        /// <summary>Returns whether the current execution is for dotnet core.</summary>
        bool NetCore { get; }

        /// <summary>Returns the dotnet core version of the current execution.</summary>
        string NetCoreVersion { get; }

        /// <summary>Returns whether the current execution is for dotnet framework.</summary>
        bool NetFramework { get; }

        /// <summary>Returns true if running on Linux.</summary>
        bool OsLinux { get; }

        /// <summary>Returns true if running on OSX.</summary>
        bool OsMacOsx { get; }

        /// <summary>Returns true if running on Windows.</summary>
        bool OsWindows { get; }

        /// <summary>
        /// Returns the folder path that the currently executing assembly resides in.
        /// </summary>
        string CommonAssemblyDirectory { get; }

        /// <summary>
        /// Returns the system arch the OS is running on (e.g. x64, x86, arm, arm64, etc.)
        /// </summary>
        Architecture OsArchitecture { get; }

        /// <summary>
        /// Returns the arch the current process is running (e.g. x64, x86, arm, arm64, etc.)
        /// </summary>
        Architecture ProcessArchitecture { get; }

        /// <summary>
        /// Returns the system arch the OS is running on as text.
        /// </summary>
        string OsArchitectureString { get; }

        /// <summary>
        /// Returns the arch the current process is running as text.
        /// </summary>
        string ProcessArchitectureString { get; }

    }
}
