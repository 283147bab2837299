using System;
using DalteNo.Utilities;
using System.IO;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using DalteNo.Logs;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Central point for resolving directories used by the Telrario dotNet CLR Sensor and Core CLR Sensor.
    /// Due to the fact that different environments have different conventions, as well as different target
    /// platforms (for example, Windows vs Linux), this class is a central place to determine where
    /// Telrario directories live.
    /// Note that not all directories for the Java Sensor or Node.js Sensor are in this class.
    /// </summary>
    /// <remarks>This is not a singleton to allow for unit testing. The singleton methods
    /// are in <see cref="TelrarioDirectories"/>.
    /// </remarks>
    public class TelrarioDirectoryProvider : ITelrarioDirectoryProvider
    {
        // This used to be COR_DIRECTORY_CONFIG however we distinctly need the config directory so that we don't
        // confuse the two.
        public const string TELRARIO_DATA_DIRECTORY = "TELRARIO_DATA_DIRECTORY";
        /// <summary>
        /// Each setting has a Framework and a Core variable; only the one matching the runtime flag
        /// is read, so setting the other has no effect.
        /// </summary>
        public const string TELRARIO_CORECLR_DATA_DIRECTORY = "TELRARIO_CORECLR_DATA_DIRECTORY";

        public const string TELRARIO_LOGS_DIRECTORY = "TELRARIO_LOGS_DIRECTORY";
        public const string TELRARIO_CORECLR_LOGS_DIRECTORY = "TELRARIO_CORECLR_LOGS_DIRECTORY";

        public const string TELRARIO_INSTALL_DIRECTORY = "TELRARIO_INSTALL_DIRECTORY";
        public const string TELRARIO_CORECLR_INSTALL_DIRECTORY = "TELRARIO_CORECLR_INSTALL_DIRECTORY";

        private const string DATA_DIRECTORY_DEFAULT = "dotnet";
        private const string DATA_DIRECTORY_CORECLR_DEFAULT = "dotnet-core";

        /// <summary>
        /// Used only for the log directory, only when no log override is set and the host is
        /// flagged as Azure; the data directory has no such default.
        /// </summary>
        private const string AZURE_LOG_DIRECTORY_DEFAULT = @"D:\home\logFiles\Telrario\dotnet";
        private const string AZURE_LOG_DIRECTORY_CORECLR_DEFAULT = @"D:\home\logFiles\Telrario\dotnet-core";

        private const string TELRARIO_DIR_NAME = "telrario";
        private const string LOG_DIRECTORY = "logs";

        private readonly IEnvironment _environment;
        private readonly bool _isNetCore;
        private readonly bool _isAzureEnvironment;
        private readonly string _executingAssemblyPath;

        /// <summary>
        /// Testable constructor. <see cref="TelrarioDirectories"/>
        /// </summary>
        public TelrarioDirectoryProvider(IEnvironment environment, bool isNetCore, bool isAzureEnvironment, string executingAssemblyPath)
        {
            _environment = environment;
            _isNetCore = isNetCore;
            _isAzureEnvironment = isAzureEnvironment;
            _executingAssemblyPath = executingAssemblyPath;
        }

        /// <summary>
        /// The container's constructor: the process environment, the runtime's flavour and Azure
        /// detection, and the path of this assembly.
        /// </summary>
        public TelrarioDirectoryProvider(EnvironmentWrap environment, IRuntimeUtil runtimeUtil)
            : this(environment, runtimeUtil.NetCore, runtimeUtil.AzureEnvironment, typeof(TelrarioDirectoryProvider).Assembly.Location)
        {
        }

        public string DataDirectory => GetDataDirectory();

        public string LogDirectory => GetLogDirectory();

        public string InstallDirectorySensors => GetInstallDirectorySensors();

        public string InstallDirectoryService => GetInstallDirectoryService();

        /// <summary>
        /// The machine-wide telrario folder under the common application data folder; the
        /// current user's one lies under the user's local application data folder.
        /// </summary>
        public string TelrarioDirectory =>
            Path.Combine(_environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), TELRARIO_DIR_NAME);

        public string CurrentUserTelrarioDirectory =>
            Path.Combine(_environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), TELRARIO_DIR_NAME);

        public string CurrentUserDataDirectory =>
            Path.Combine(CurrentUserTelrarioDirectory, _isNetCore ? DATA_DIRECTORY_CORECLR_DEFAULT : DATA_DIRECTORY_DEFAULT);

        public string AutoUpdateInstallerDirectory => Path.Combine(DataDirectory, "installers");

        /// <summary>
        /// A non-empty override variable wins; an empty string counts as unset. For example, with a
        /// common data folder of C:\ProgramData on the Framework runtime, the default is
        /// C:\ProgramData\telrario\dotnet.
        /// </summary>
        public string GetDataDirectory()
        {
            var result = _environment.GetEnvironmentVariable(_isNetCore ?
                    TELRARIO_CORECLR_DATA_DIRECTORY : TELRARIO_DATA_DIRECTORY);

            if (string.IsNullOrEmpty(result))
            {
                var commonDataFolder = _environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var dataDirectory = _isNetCore ? DATA_DIRECTORY_CORECLR_DEFAULT : DATA_DIRECTORY_DEFAULT;
                result = Path.Combine(Path.Combine(commonDataFolder, TELRARIO_DIR_NAME), dataDirectory);
            }

            return result;
        }

        /// <summary>
        /// Precedence is the override variable, then the fixed Azure path, then a logs folder under
        /// the data directory, e.g. C:\ProgramData\telrario\dotnet\logs.
        /// </summary>
        public string GetLogDirectory()
        {
            string result;

            // Try to see if there is an environment variable that represents an override.
            var fromEnv = _environment.GetEnvironmentVariable(_isNetCore ?
                    TELRARIO_CORECLR_LOGS_DIRECTORY : TELRARIO_LOGS_DIRECTORY);

            if (!string.IsNullOrEmpty(fromEnv))
            {
                result = fromEnv;
            }
            else if (_isAzureEnvironment)
            {
                result = _isNetCore ? AZURE_LOG_DIRECTORY_CORECLR_DEFAULT : AZURE_LOG_DIRECTORY_DEFAULT;
            }
            else
            {
                // Goes through GetDataDirectory, so with no log override the data override
                // variable also moves the logs.
                result = Path.Combine(GetDataDirectory(), LOG_DIRECTORY);
            }

            return result;
        }

        /// <summary>
        /// Without an override, this is the parent of the folder holding the executing assembly:
        /// C:\agent\bin\x.dll gives C:\agent. Both runtime branches compute the same path.
        /// </summary>
        public string GetInstallDirectorySensors()
        {
            string result;

            var userSuppliedDirectory = _environment.GetEnvironmentVariable(_isNetCore ?
                TELRARIO_CORECLR_INSTALL_DIRECTORY : TELRARIO_INSTALL_DIRECTORY);

            if (!string.IsNullOrEmpty(userSuppliedDirectory))
            {
                result = userSuppliedDirectory;
            }
            else
            {
                // First we get the assembly running.
                var executingAssembly = Path.GetDirectoryName(_executingAssemblyPath);

                // Next we take one directory up.
                // If on Windows (Fx DLL):
                //    The install directory will have a folder called netfx with assemblies and resources
                //    in it, think $current_assembly/../netfx
                // If on Windows (NetCore DLL):
                //    The install directory will have a folder called resources with assemblies and resources
                //    in it, think $current_assembly/../resources
                // If on Linux (NetCore DLL)
                //    The install directory will have a folder called resources with assemblies and resources
                //    in it, think $current_assembly/../resources
                if (!_isNetCore)
                {
                    // The below will be RedistFX.
                    result = Directory.GetParent(executingAssembly).FullName;
                }
                else
                {
                    // The below will be RedistCore.
                    result = Directory.GetParent(executingAssembly).FullName;
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the same install override variable as GetInstallDirectorySensors but, without it,
        /// returns the assembly's own folder rather than its parent.
        /// </summary>
        public string GetInstallDirectoryService()
        {
            string result;

            var userSuppliedDirectory = _environment.GetEnvironmentVariable(_isNetCore ?
                TELRARIO_CORECLR_INSTALL_DIRECTORY : TELRARIO_INSTALL_DIRECTORY);

            if (!string.IsNullOrEmpty(userSuppliedDirectory))
            {
                result = userSuppliedDirectory;
            }
            else
            {
                // On Core with no override this logs an error and returns an empty string instead
                // of a path, so callers must handle an empty result.
                if (_isNetCore)
                {
                    Logging.LogError("This should not be called for NetCore");
                    return string.Empty;
                }

                result = Path.GetDirectoryName(_executingAssemblyPath);
            }

            return result;
        }
    }
}
