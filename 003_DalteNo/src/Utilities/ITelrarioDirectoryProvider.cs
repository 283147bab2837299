/*
 * Exposes as path strings the data and log directories, the sensor and service install
 * directories, and the auto-update installer directory.
 */
namespace DalteNo.Utilities
{
	public interface ITelrarioDirectoryProvider
	{
		string DataDirectory { get; }

		string LogDirectory { get; }

		string InstallDirectorySensors { get; }

		string InstallDirectoryService { get; }

		string AutoUpdateInstallerDirectory { get; }
	}
}
