/*
 * Builds an ISensorsEnvironment for one of several hosting models: IIS-only, container, OWIN,
 * Azure App Service or .NET Core. Each Create method follows the same three steps. It builds a
 * host-specific server info object, then supplemental data (from that server info or from the
 * environment and runtime), then application info from the injected factory, and wraps all three
 * in a SensorsEnvironment. All methods except the Azure one read the server path from the injected
 * path factory. The methods share only the readonly dependencies set in the constructor.
 */
using System;
using System.IO;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using DalteNo.Wrappers.Impl;
using LanlaTra.Platform.Server;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Startup;
using LanlaTra.Utilities;
using Telrario.TeamServer;
using Telrario.Utilities;
using Prolog.Utils.Utilities;

namespace LanlaTra
{
	/// <summary>
	/// Factory to create Sensors environments
	/// </summary>
	public class SensorsEnvironmentFactory
	{
		private readonly IConfiguration _config;
		private readonly IEnvironment _environment;
		private readonly IRegistry _registry;
		private readonly IRuntimeUtil _runtimeUtil;
		private readonly IServerPathFactory _serverPathFactory;
		private readonly ISensorsApplicationInfoFactory _applicationInfoFactory;

		public SensorsEnvironmentFactory(
			IConfiguration config,
			IEnvironment environment,
			IRegistry registry,
			IRuntimeUtil runtimeUtil,
			IServerPathFactory serverPathFactory,
			ISensorsApplicationInfoFactory applicationInfoFactory)
		{
			this._config = config;
			this._environment = environment;
			this._registry = registry;
			this._runtimeUtil = runtimeUtil;
			this._serverPathFactory = serverPathFactory;
			this._applicationInfoFactory = applicationInfoFactory;
		}

		/// <summary>
		/// Builds the same IIS container objects as CreateContainerEnvironment, but first makes
		/// sure the server path points at the IIS worker process.
		/// </summary>
		public ISensorsEnvironment CreateIisOnlyEnvironment()
		{
			var serverPath = this._serverPathFactory.GetServerPath();
			// If the reported path does not end in w3wp.exe (case-insensitive), it is replaced by
			// the System folder plus inetsrv\w3wp.exe. For example, with a System folder of
			// C:\Windows\System32 the path becomes C:\Windows\System32\inetsrv\w3wp.exe.
			if (!serverPath.EndsWith("w3wp.exe", StringComparison.OrdinalIgnoreCase)) serverPath = Path.Combine(this._environment.GetFolderPath(System.Environment.SpecialFolder.System), "inetsrv", "w3wp.exe");
			var serverInfo = new IISContainerServerInfo(this._config, this._environment, this._registry, serverPath);
			var supplementalData = IISContainerServerSupplementalData.Create(serverInfo, this._environment, this._registry);
			var applicationInfo = this._applicationInfoFactory.Create();

			return new SensorsEnvironment(serverInfo, supplementalData, applicationInfo);
		}

		/// <summary>
		/// Uses the reported server path as is, with no w3wp.exe check.
		/// </summary>
		public ISensorsEnvironment CreateContainerEnvironment()
		{
			var serverPath = this._serverPathFactory.GetServerPath();
			var serverInfo = new IISContainerServerInfo(this._config, this._environment, this._registry, serverPath);
			var supplementalData = IISContainerServerSupplementalData.Create(serverInfo, this._environment, this._registry);
			var applicationInfo = this._applicationInfoFactory.Create();

			return new SensorsEnvironment(serverInfo, supplementalData, applicationInfo);
		}

		public ISensorsEnvironment CreateOwinEnvironment()
		{
			var serverPath = this._serverPathFactory.GetServerPath();
			var serverInfo = new OwinServerInfo(this._config, this._environment, serverPath);
			// OWIN supplemental data is built from the environment and runtime util rather than
			// from the server info object.
			var supplementalData = OwinSupplementalData.Create(this._environment, this._runtimeUtil);
			var applicationInfo = this._applicationInfoFactory.Create();

			return new SensorsEnvironment(serverInfo, supplementalData, applicationInfo);
		}

		public ISensorsEnvironment CreateAzureEnvironment()
		{
			// Azure App Service server info needs no server path, so the path factory is not
			// consulted here.
			var serverInfo = new AzureAppServiceServerInfo(this._config, this._environment);
			var supplementalData = AzureServerSupplementalData.Create(this._environment);
			var applicationInfo = this._applicationInfoFactory.Create();

			return new SensorsEnvironment(serverInfo, supplementalData, applicationInfo);
		}

		public ISensorsEnvironment CreateNetCoreEnvironment()
		{
			var serverPath = this._serverPathFactory.GetServerPath();
			var serverInfo = new NetCoreServerInfo(this._config, this._runtimeUtil, this._environment, serverPath);
			// Like OWIN, .NET Core supplemental data does not depend on the server info object.
			var supplementalData = NetCoreSupplementalData.Create(this._environment, this._runtimeUtil);
			var applicationInfo = this._applicationInfoFactory.Create();

			return new SensorsEnvironment(serverInfo, supplementalData, applicationInfo);
		}
	}
}
