using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.CommonConfig.TeamServer
{
	/// <summary>
	/// This class contains configuration a policy settings that are provided to the agents as part of the teamserver
	/// API.   It allows us to do policy updates to agents without requiring changes to codebase
	/// </summary>
	public class ServerConfiguration
	{

		/// <summary>
		/// The path that this configuration applies to
		/// </summary>
		public string ServerPath { get; private set; }

		/// <summary>
		/// The server features.
		/// </summary>
		public Features FeatureConfig { get; private set; }

		/// <summary>
		/// The configuration for each individual application
		/// </summary>
		public Dictionary<string, ApplicationConfiguration> ApplicationConfigurations { get; private set; }

		/// <summary>
		/// This constructor is sued to build a ServerConfiguration object that will hold all of the current
		/// configuration for the indicated teamserver
		/// </summary>
		/// <param name="serverPath">The path to all applications</param>
		/// <param name="config">A new set of server configuration</param>
		public ServerConfiguration(string serverPath, Features config)
		{
			this.ServerPath = serverPath;
			this.FeatureConfig = config;
			// Starts empty; callers fill it with per-application entries.
			this.ApplicationConfigurations = new Dictionary<string, ApplicationConfiguration>();
		}
	}

	/// <summary>
	/// This class contains configuration values that are specific to a single application
	/// </summary>
	public class ApplicationConfiguration
	{
		/// <summary>
		/// Create a configuration object for a specific application
		/// </summary>
		public ApplicationConfiguration(string path, AppCreationSettings settings)
		{
			this.PhysicalPath = path;
			this.AppConfig = settings;
		}

		/// <summary>
		/// The application physical path.
		/// </summary>
		public string PhysicalPath { get; private set; }

		/// <summary>
		/// A set of application specific config supplied by TeamServer
		/// </summary>
		public AppCreationSettings AppConfig { get; set; }

		/// <summary>
		/// Update the configuration
		/// </summary>
		/// <param name="config"></param>
		public void UpdateConfig(AppCreationSettings config)
		{
			// Replaces the whole settings object; nothing from the previous one is merged in.
			this.AppConfig = config;
		}
	}
}
