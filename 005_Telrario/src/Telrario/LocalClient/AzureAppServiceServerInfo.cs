using System;
using DalteNo.Configurations;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;

namespace Telrario.LocalClient
{
	/// <summary>
	/// This class will hold the information for any server that is running on Microsoft's AppService.
	/// </summary>
	public class AzureAppServiceServerInfo : IRequestServerInfo
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="config"></param>
		/// <param name="environment"></param>
		public AzureAppServiceServerInfo(IConfiguration config, IEnvironment environment)
		{
			// The name is fixed once here; later changes to config or environment variables are
			// not picked up.
			this.SetServerName(config, environment);
		}

		private void SetServerName(IConfiguration config, IEnvironment environment)
		{
			// Set the server name as:  "WebAppName - RegionName"

			// first attempt to set the server name with the server.name from the config file
			var serverName = config.GetStringValue("server.name");
			// A configured server.name equal to the machine name is treated as unset, so the App
			// Service owner name is tried instead.
			if (!string.IsNullOrEmpty(serverName) && (serverName != environment.MachineName))
			{
				ServerName = serverName;
				return;
			}

			// get the environment variables that include the needed info
			var ownerName = environment.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
			var regionName = environment.GetEnvironmentVariable("REGION_NAME");
			try
			{
				if (!string.IsNullOrEmpty(ownerName))
				{
					// Only a value with exactly one '+' is parsed; anything else falls through to
					// the machine name.
					var tokens = ownerName.Split('+');
					if (tokens.Length == 2)
					{
						// the string include the WebApp name
						ownerName = tokens[1].Replace("webspace", "");
						// The web app name is the text before the first '-' after "webspace" is
						// removed, for example "x+MyAppwebspace-East" gives "MyApp - East" when
						// REGION_NAME is empty.
						var index = ownerName.IndexOf("-");
						// Requiring index > 1 rejects a web app name shorter than two characters.
						if (index > 1)
						{
							// this is the web app
							var webAppName = ownerName.Substring(0, index);

							// get the region name if we do not have it
							if (string.IsNullOrEmpty(regionName))
							{
								// REGION_NAME, when set, wins over the region parsed from the
								// owner name.
								regionName = ownerName.Substring(index + 1);
							}

							// now set the server name
							ServerName = webAppName + " - " + regionName;

							// get out here
							return;
						}
					}
				}
			}
			catch (Exception)
			{
				// something went wrong, default to the machine name
				ServerName = environment.MachineName;
			}

			// set the server name to the machine name
			ServerName = environment.MachineName;
		}

		/// <summary>
		/// Get the server type, this will always be azurepaas for our AppService
		/// </summary>
		public string ServerType
		{
			get { return "azurepaas"; }
		}

		/// <summary>
		/// Get the server path, for microsoft AppService this will always be Azure Web App
		/// </summary>
		public string ServerPath
		{
			get { return "Azure Web App"; }
		}

		/// <summary>
		/// Return the name of the server as defined in the WEBSITE_OWNER_NAME environment variable
		/// </summary>
		public string ServerName { get; private set; }
		public DateTime ServerActivityLastUpdate { get; set; }
		public ServerFeatureConfig FeatureConfig { get; set; }

		/// <summary>
		/// Starts at zero and only grows through IncrementConfigVersion.
		/// </summary>
		public int ConfigVersion { get; private set; }
		public void IncrementConfigVersion()
		{
			ConfigVersion++;
		}
	}
}
