using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Model;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Utilities;

namespace Telrario.LocalClient
{
	/// <summary>
	/// Each factory method builds the matching server info first, because the supplemental data is
	/// derived from it.
	/// </summary>
	public  class LocalClientEnvironmentFactory
	{
		/// <summary>
		/// Initializes the local client environment based on the agent's configuration and the
		/// operating system and agent runtime environments for .NET4.x app in an IIS container
		/// </summary>
		/// <param name="config">The agent configured settings</param>
		/// <param name="appInfo"></param>
		/// <param name="environment">Information about the local machine and the runtime environment</param>
		/// <param name="registry">How to read information from the system registry</param>
		/// <param name="sensorsInitState"></param>
		public static LocalClientEnvironment CreateContainerEnvironment(
			IConfiguration config,
			AppInfo appInfo,
			IEnvironment environment,
			IRegistry registry,
			SensorsInitState sensorsInitState)
		{
			// The executable path decides the IIS server type, for example w3wp.exe versus
			// iisexpress.exe.
			var serverPath = CmdUtil.ServerPath;
			var serverInfo = new IISContainerServerInfo(config, environment, registry, serverPath);
			// Uses serverInfo.ServerType, so it has to come after the server info is constructed.
			var supplementalData = IISContainerServerSupplementalData.Create(serverInfo, environment, registry);

			return new LocalClientEnvironment(serverInfo, supplementalData, config, appInfo, environment, sensorsInitState);
		}

		/// <summary>
		/// Initializes the local client environment based on the agent's configuration and the
		/// operating system and agent runtime environments for Microsoft Azure App Service
		/// </summary>
		/// <param name="config">The agent configured settings</param>
		/// <param name="appInfo"></param>
		/// <param name="environment">Information about the local machine and the runtime environment</param>
		/// <param name="sensorsInitState"></param>
		public static LocalClientEnvironment CreateAzureEnvironment(
			IConfiguration config,
			AppInfo appInfo,
			IEnvironment environment,
			SensorsInitState sensorsInitState)
		{
			// App Service needs no registry or server path; everything comes from config and
			// environment variables.
			var serverInfo = new AzureAppServiceServerInfo(config, environment);
			// The Azure supplemental data does not depend on serverInfo, unlike the IIS and .NET
			// Core paths.
			var supplementalData = AzureServerSupplementalData.Create(environment);

			return new LocalClientEnvironment(serverInfo, supplementalData, config, appInfo, environment, sensorsInitState);
		}

		/// <summary>
		/// Initializes the local client environment based on the agent's configuration and the
		/// operating system and agent runtime environments for .NET core app
		/// </summary>
		/// <param name="config">The agent configured settings</param>
		/// <param name="appInfo"></param>
		/// <param name="environment">Information about the local machine and the runtime environment</param>
		/// <param name="runtimeUtil"></param>
		/// <param name="sensorsInitState"></param>
		public static LocalClientEnvironment CreateNetCoreEnvironment(
			IConfiguration config,
			AppInfo appInfo,
			IEnvironment environment,
			IRuntimeUtil runtimeUtil,
			SensorsInitState sensorsInitState)
		{
			var serverPath = CmdUtil.ServerPath;
			var serverInfo = new NetCoreServerInfo(config, runtimeUtil, environment, serverPath);
			// Takes serverInfo as input, so serverInfo must be created first.
			var supplementalData = NetCoreSupplementalData.Create(serverInfo, environment, runtimeUtil);

			return new LocalClientEnvironment(serverInfo, supplementalData, config, appInfo, environment, sensorsInitState);
		}
	}
}
