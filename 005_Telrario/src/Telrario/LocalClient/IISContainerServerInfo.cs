using System;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;

namespace Telrario.LocalClient
{
	/// <summary>
	/// This class will hold the information for any server that is running within an IIS Container.
	/// </summary>
	public class IISContainerServerInfo : IRequestServerInfo
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="config"></param>
		/// <param name="environment"></param>
		/// <param name="registry"></param>
		/// <param name="serverPath"></param>
		public IISContainerServerInfo(IConfiguration config, IEnvironment environment, IRegistry registry, string serverPath)
		{
			// Name, path and type are set once at construction and only privately settable after.
			ServerName = DetermineServerName(config, environment);
			ServerPath = serverPath;
			ServerType = DetermineServerTypeFromExePath(serverPath, registry);
		}

		private static string DetermineServerName(IConfiguration config, IEnvironment environment)
		{
			// To match dotnet4 sensor, the server.name from the config file is used, else the machine name is used.
			var serverName = config.GetStringValue("server.name");

			// A configured name equal to the machine name is treated the same as no name.
			if (!string.IsNullOrEmpty(serverName) && (serverName != environment.MachineName))
			{
				return serverName;
			}

			return environment.MachineName;
		}

		/// <summary>
		/// The returned strings are matched elsewhere, for example by the "^iis\d+$" check in
		/// IISContainerServerSupplementalData, so changing them changes how the server is
		/// classified.
		/// </summary>
		private static string DetermineServerTypeFromExePath(string serverPath, IRegistry registry)
		{
			// these values come directly from the agent.  Updating these values may result
			// in unexpected results on the server.
			var serverType = "unknown";
			// Null or empty path yields "unknown", so supplemental data gets no container name.
			if (string.IsNullOrEmpty(serverPath))
			{
				return serverType;
			}

			// EndsWith here is culture-sensitive and case-sensitive, so "W3WP.EXE" would report
			// "unknown".
			if (serverPath.EndsWith("iisexpress.exe"))
			{
				serverType = "iis-express";
			}
			else if (serverPath.EndsWith("w3wp.exe"))
			{
				var majorVersion = 0;
				try
				{
					majorVersion = Convert.ToInt32(registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "MajorVersion", null));
				}
				catch (Exception e)
				{
					Logging.LogWarning("Could not get IIS version from registry.  Using default value 7. Error: " + e);
					majorVersion = 7;
				}

				// A missing or zero registry value converts to 0 and falls back to iis7 just like
				// a read failure.
				serverType = "iis" + (majorVersion > 0 ? majorVersion : 7);
			}

			return serverType;
		}

		/// <summary>
		/// Setup Server type
		/// </summary>
		public string ServerType { get; private set; }

		/// <summary>
		/// This should be the full path to the executable
		/// </summary>
		public string ServerPath { get; private set; }

		/// <summary>
		/// Server name as defined in the telrario config file.
		/// </summary>
		public string ServerName { get; private set; }
		public DateTime ServerActivityLastUpdate { get; set; }
		public ServerFeatureConfig FeatureConfig { get; set; }

		public int ConfigVersion { get; private set; }
		public void IncrementConfigVersion()
		{
			ConfigVersion++;
		}
	}
}
