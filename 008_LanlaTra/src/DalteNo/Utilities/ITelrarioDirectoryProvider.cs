namespace DalteNo.Utilities
{
    /// <summary>
    /// Root directories used by the agent. The CurrentUser variants are user-specific counterparts
    /// of the shared data and Telrario directories.
    /// </summary>
    public interface ITelrarioDirectoryProvider
    {
        string DataDirectory { get; }

        string CurrentUserDataDirectory { get; }

        /// <summary>
        /// The directory to write the logs to.
        /// </summary>
        string LogDirectory { get; }

        /// <summary>
        /// The directory that the dotnet sensors are installed to.
        /// </summary>
        string InstallDirectorySensors { get; }

        /// <summary>
        /// The directory that the dotnet agent service is installed to.
        /// </summary>
        string InstallDirectoryService { get; }

        /// <summary>
        /// The directory that agent auto-updates requests are saved to.
        /// </summary>
        string AutoUpdateInstallerDirectory { get; }

        /// <summary>
        /// Base Telrario directory, shared across users.
        /// </summary>
        string TelrarioDirectory { get; }

        string CurrentUserTelrarioDirectory { get; }
    }
}
