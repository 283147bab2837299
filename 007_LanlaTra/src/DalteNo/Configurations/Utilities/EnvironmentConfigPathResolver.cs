using System;
using DalteNo.Wrappers;

namespace DalteNo.Configurations.Utilities
{
	/// <summary>
	/// Searches for an environment variable which configures the path from which to retrieve
	/// a Telrario config file.
	/// </summary>
	public class EnvironmentConfigPathResolver : IEnvironmentConfigPathResolver
	{
		public string EnvironmentConfigLocation => "TELRARIO_CONFIG_PATH";

		/// <summary>
		/// Gets the value of the environment variable holding the Telrario config path.
		/// or null if the the environment variable has not been set.
		/// </summary>
		public string EnvironmentConfigPath { get; }

		/// <summary>
		/// Returns true if the config path has been configured in the environment.
		/// </summary>
		public bool IsEnvironmentConfigPathSet { get; }

		/// <summary>
		/// Returns true if the Telrario config path value set in the environment exists.
		/// This method does not check for whether the file can be opened, parsed etc. 
		/// </summary>
		public bool DoesEnvironmentConfigPathExist { get; }

		public EnvironmentConfigPathResolver(IEnvironmentWrap environmentWrap, IFileWrap fileWrap)
		{
			var environmentPath = environmentWrap.GetEnvironmentVariable(EnvironmentConfigLocation);
			// The value is trimmed, so surrounding spaces in the variable do not become part of
			// the path.
			EnvironmentConfigPath = environmentPath == null ? null : environmentPath.Trim();

			// An unset, empty or all-whitespace variable leaves both flags false and skips the
			// file check.
			if (EnvironmentConfigPath != null && !string.IsNullOrEmpty(EnvironmentConfigPath))
			{
				IsEnvironmentConfigPathSet = true;
				// Only existence is checked, once, when the object is built; later changes to the
				// file are not seen.
				DoesEnvironmentConfigPathExist = fileWrap.Exists(EnvironmentConfigPath);
			}
		}
	}
}
