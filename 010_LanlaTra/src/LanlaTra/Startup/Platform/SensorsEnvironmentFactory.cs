/*
 * Assembles an ISensorsEnvironment for one hosting model. Each Create method asks the matching
 * server-info factory for server details, builds supplemental data of the matching kind, and takes
 * application info from the shared ISensorsApplicationInfoFactory. Every call constructs new
 * objects, so two calls yield two independent environments. Only the IIS and container path passes
 * the server info and registry wrapper into its supplemental data; the other paths build it from
 * environment and runtime details alone.
 */
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Startup.Platform.Server.AppServices;
using LanlaTra.Startup.Platform.Server.IIS;
using LanlaTra.Startup.Platform.Server.NetCore;
using LanlaTra.Startup.Platform.Server.Owin;

namespace LanlaTra.Startup.Platform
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

		public SensorsEnvironmentFactory(IEnvironmentWrap environmentWrap,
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
		/// This has the same body as CreateContainerEnvironment: both use the IIS/container server
		/// info and supplemental data, so a change to one must be weighed for the other.
		/// </summary>
		public ISensorsEnvironment CreateIisOnlyEnvironment()
		{
			var serverInfo = _iisContainerServerInfoFactory.Create();
			// Supplemental data is derived from the server info just created, so the server info
			// must be built first.
			var supplementalData = IISContainerServerSupplementalData.Create(serverInfo, _environmentWrap, _runtimeUtil, _registryWrap);
			// Application info is resolved after the server details; on .NET Core its name lookup
			// also writes StartupContext.ApplicationName.
			var applicationInfo = _applicationInfoFactory.Create();

			return new SensorsEnvironment(serverInfo, supplementalData, applicationInfo);
		}

		public ISensorsEnvironment CreateContainerEnvironment()
		{
			var serverInfo = _iisContainerServerInfoFactory.Create();
			var supplementalData = IISContainerServerSupplementalData.Create(serverInfo, _environmentWrap, _runtimeUtil, _registryWrap);
			var applicationInfo = _applicationInfoFactory.Create();

			return new SensorsEnvironment(serverInfo, supplementalData, applicationInfo);
		}

		public ISensorsEnvironment CreateOwinEnvironment()
		{
			var serverInfo = _owinServerInfoFactory.Create();
			var supplementalData = OwinSupplementalData.Create(_environmentWrap, _runtimeUtil);
			var applicationInfo = _applicationInfoFactory.Create();

			return new SensorsEnvironment(serverInfo, supplementalData, applicationInfo);
		}

		public ISensorsEnvironment CreateAzureEnvironment()
		{
			// Azure App Service server details come from their own factory, separate from the
			// Azure Functions name check made inside application info.
			var serverInfo = _appServiceServerInfoFactory.Create();
			var supplementalData = AzureServerSupplementalData.Create(_environmentWrap, _runtimeUtil);
			var applicationInfo = _applicationInfoFactory.Create();

			return new SensorsEnvironment(serverInfo, supplementalData, applicationInfo);
		}

		public ISensorsEnvironment CreateNetCoreEnvironment()
		{
			var serverInfo = _netCoreServerInfoFactory.Create();
			var supplementalData = NetCoreSupplementalData.Create(_environmentWrap, _runtimeUtil);
			var applicationInfo = _applicationInfoFactory.Create();

			return new SensorsEnvironment(serverInfo, supplementalData, applicationInfo);
		}
	}
}
