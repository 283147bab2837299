/*
 * Builds an ISensorsEnvironment for a chosen hosting model by combining server info, supplemental
 * server data and application info. Each Create method pairs one server-info factory with its
 * matching supplemental-data builder, then asks the application-info factory for fresh app
 * details. The caller picks the hosting model by choosing which method to call; nothing here
 * detects it.
 */
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Platform.Server.AppServices;
using LanlaTra.Platform.Server.IIS;
using LanlaTra.Platform.Server.NetCore;
using LanlaTra.Platform.Server.Owin;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Platform
{
	public class SensorsEnvironmentFactory
	{
		private readonly IEnvironmentWrap _environmentWrap;
		private readonly IRegistryWrap _registryWrap;
		private readonly IRuntimeUtil _runtimeUtil;
		private readonly ISensorsApplicationInfoFactory _applicationInfoFactory;
		private readonly AzureAppServiceServerInfoFactory _appServiceServerInfoFactory;
		private readonly IISContainerServerInfoFactory _iisContainerServerInfoFactory;
		private readonly NetCoreServerInfoFactory _netCoreServerInfoFactory;
		private readonly OwinServerInfoFactory _owinServerInfoFactory;

		public SensorsEnvironmentFactory(
			IEnvironmentWrap environmentWrap,
			IRegistryWrap registryWrap,
			IRuntimeUtil runtimeUtil,
			ISensorsApplicationInfoFactory applicationInfoFactory,
			AzureAppServiceServerInfoFactory appServiceServerInfoFactory,
			IISContainerServerInfoFactory iisContainerServerInfoFactory,
			NetCoreServerInfoFactory netCoreServerInfoFactory,
			OwinServerInfoFactory owinServerInfoFactory)
		{
			_environmentWrap = environmentWrap;
			_registryWrap = registryWrap;
			_runtimeUtil = runtimeUtil;
			_applicationInfoFactory = applicationInfoFactory;
			_appServiceServerInfoFactory = appServiceServerInfoFactory;
			_iisContainerServerInfoFactory = iisContainerServerInfoFactory;
			_netCoreServerInfoFactory = netCoreServerInfoFactory;
			_owinServerInfoFactory = owinServerInfoFactory;
		}

		/// <summary>
		/// Server info is created first because the IIS/container supplemental data is derived from
		/// it, together with environment and registry access.
		/// </summary>
		public ISensorsEnvironment CreateIisOnlyEnvironment()
		{
			var serverInfo = _iisContainerServerInfoFactory.Create();
			var supplementalData = IISContainerServerSupplementalData.Create(serverInfo, _environmentWrap, _registryWrap);
			var appInfo = _applicationInfoFactory.Create();
			return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
		}

		/// <summary>
		/// Uses the same IIS/container server-info factory and supplemental-data builder as
		/// CreateIisOnlyEnvironment, so both produce the same shape of environment.
		/// </summary>
		public ISensorsEnvironment CreateContainerEnvironment()
		{
			var serverInfo = _iisContainerServerInfoFactory.Create();
			var supplementalData = IISContainerServerSupplementalData.Create(serverInfo, _environmentWrap, _registryWrap);
			var appInfo = _applicationInfoFactory.Create();
			return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
		}

		/// <summary>
		/// OWIN supplemental data does not take the server info; it reads the environment wrapper
		/// and the runtime's process bitness directly.
		/// </summary>
		public ISensorsEnvironment CreateOwinEnvironment()
		{
			var serverInfo = _owinServerInfoFactory.Create();
			var supplementalData = OwinSupplementalData.Create(_environmentWrap, _runtimeUtil);
			var appInfo = _applicationInfoFactory.Create();
			return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
		}

		/// <summary>
		/// Supplemental data for this environment is drawn only through the environment wrapper.
		/// </summary>
		public ISensorsEnvironment CreateAzureEnvironment()
		{
			var serverInfo = _appServiceServerInfoFactory.Create();
			var supplementalData = AzureServerSupplementalData.Create(_environmentWrap);
			var appInfo = _applicationInfoFactory.Create();
			return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
		}

		/// <summary>
		/// As on the OWIN path, supplemental data comes from the environment wrapper and runtime
		/// utility rather than from the server info.
		/// </summary>
		public ISensorsEnvironment CreateNetCoreEnvironment()
		{
			var serverInfo = _netCoreServerInfoFactory.Create();
			var supplementalData = NetCoreSupplementalData.Create(_environmentWrap, _runtimeUtil);
			var appInfo = _applicationInfoFactory.Create();
			return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
		}
	}
}
