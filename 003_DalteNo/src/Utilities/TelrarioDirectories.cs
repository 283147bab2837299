using DalteNo.Wrappers;
using DalteNo.Utilities;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Central point for resolving directories used by the Telrario dotNET Fx CLR Sensor and Core CLR Sensor.
    /// Due to the fact that different environments have different conventions, as well as different target
    /// platforms (for example, Windows vs Linux), this class is a central place to determine where
    /// Telrario directories live.
    /// Note that not all directories for the Java Sensor or Node.js Sensor are in this class.
    /// 
    /// The actual environment aware implementation lives <see cref="TelrarioDirectoryProvider"/>.
    ///</summary>
    public static class TelrarioDirectories
    {
        /// <summary>
        /// Not cached: every read builds a new provider and re-reads the environment variables and
        /// runtime checks.
        /// </summary>
        public static string DefaultDataDirectoryForSensors
        {
            get
            {
                return GetDataDirectoryForSensors(new EnvironmentWrap());
            }
        }

        /// <summary>
        /// Only the environment is injectable; the runtime flag, Azure flag and assembly path still
        /// come from the running process.
        /// </summary>
        public static string GetDataDirectoryForSensors(IEnvironment environment)
        {
            TelrarioDirectoryProvider directoryProvider = new TelrarioDirectoryProvider(
                            environment: environment,
                            isNetCore: RuntimeUtil.IsNetCore(),
                            isAzureEnvironment: RuntimeUtil.IsAzureEnvironment(),
                            executingAssemblyPath: GetExecutingAssemblyPath());

            return directoryProvider.GetDataDirectory();
        }

        /// <summary>
        /// The default directory used for the log file.
        /// </summary>
        /// <remarks>
        /// Previously known as DefaultFallbackLogDirectory/DefaultLogDirectory, please see the getters.
        /// This used to be several different things:
        ///     * DefaultLogDirectory => was the result after calling GetDefaultLogDirectory
        ///     * DefaultFallbackLogDirectory => was the result before any IIS configuration was sourced,
        /// surpassed in nearly all cases.
        /// This is extremely confusing and should not be used in the future.
        /// </remarks>
        public static string DefaultLogDirectory
        {
            get
            {
                // Resolved once per process and kept in a static field, so environment changes
                // after the first read are not seen. There is no lock, so concurrent first reads
                // may each resolve it.
                if (_logDirectory == null)
                {
                    TelrarioDirectoryProvider directoryProvider = new TelrarioDirectoryProvider(
                        environment: new EnvironmentWrap(),
                        isNetCore: RuntimeUtil.IsNetCore(),
                        isAzureEnvironment: RuntimeUtil.IsAzureEnvironment(),
                        executingAssemblyPath: GetExecutingAssemblyPath());

                    _logDirectory = directoryProvider.GetLogDirectory();
                }
                return _logDirectory;
            }
        }

        public static string GetInstallDirectorySensors()
        {
            if (_installDirectory == null)
            {
                TelrarioDirectoryProvider directoryProvider = new TelrarioDirectoryProvider(
                    environment: new EnvironmentWrap(),
                    isNetCore: RuntimeUtil.IsNetCore(),
                    isAzureEnvironment: RuntimeUtil.IsAzureEnvironment(),
                    executingAssemblyPath: GetExecutingAssemblyPath());

                return directoryProvider.GetInstallDirectorySensors();
            }

            return _installDirectory;
        }

        public static string GetInstallDirectoryService()
        {
            if (_installDirectory == null)
            {
                TelrarioDirectoryProvider directoryProvider = new TelrarioDirectoryProvider(
                    environment: new EnvironmentWrap(),
                    isNetCore: RuntimeUtil.IsNetCore(),
                    isAzureEnvironment: RuntimeUtil.IsAzureEnvironment(),
                    executingAssemblyPath: GetExecutingAssemblyPath());

                return directoryProvider.GetInstallDirectoryService();
            }

            return _installDirectory;
        }
        /// <summary>
        /// GetExecutingAssembly returns this library's assembly, not the host application's, so
        /// derived paths follow where this DLL was loaded from. CodeBase is a URI, so the path is
        /// unescaped and its forward slashes become the platform separator; for example %20 in a
        /// folder name becomes a space.
        /// </summary>
        private static string GetExecutingAssemblyPath()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var uriBuilder = new System.UriBuilder(assembly.CodeBase);
            return System.Uri.UnescapeDataString(uriBuilder.Path).Replace('/', System.IO.Path.DirectorySeparatorChar);
        }

        private static string _logDirectory;
        private static string _installDirectory;
    }
}
