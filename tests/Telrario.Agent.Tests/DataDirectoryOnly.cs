using DalteNo.Utilities;

namespace Telrario.Agent.Tests
{
    /// <summary>Every agent folder is the one test folder.</summary>
    internal sealed class DataDirectoryOnly : ITelrarioDirectoryProvider
    {
        public DataDirectoryOnly(string directory) => DataDirectory = directory;

        public string DataDirectory { get; }
        public string CurrentUserDataDirectory => DataDirectory;
        public string LogDirectory => DataDirectory;
        public string InstallDirectorySensors => DataDirectory;
        public string InstallDirectoryService => DataDirectory;
        public string AutoUpdateInstallerDirectory => DataDirectory;
        public string TelrarioDirectory => DataDirectory;
        public string CurrentUserTelrarioDirectory => DataDirectory;
    }
}
