/*
 * Assembles an ISensorsEnvironment for one hosting model at a time: IIS, container, OWIN, Azure
 * App Service or .NET Core. Every Create method follows the same steps. It asks that host's
 * server-info factory for an IRequestServerInfo, builds the matching ServerSupplementalData, and
 * asks the shared ISensorsApplicationInfoFactory for application info. It then wraps all three in
 * a SensorsEnvironment. The factory keeps no state beyond its injected collaborators, so each call
 * builds fresh objects, and the caller picks the method that fits the detected host.
 */
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Startup.Platform.Server.AppServices;
using LanlaTra.Startup.Platform.Server.IIS;
using LanlaTra.Startup.Platform.Server.NetCore;
using LanlaTra.Startup.Platform.Server.Owin;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Startup.Platform
{
    public class SensorsEnvironmentFactory
    {
        private readonly IEnvironmentWrap _environmentWrap;
        /// <summary>
        /// The registry wrapper is passed on only in the IIS and container paths; the other hosts
        /// build supplemental data from environment and runtime information alone.
        /// </summary>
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

        public ISensorsEnvironment CreateIisOnlyEnvironment()
        {
            // Server info must exist before the supplemental data, because the IIS/container
            // builder takes it as its first argument.
            IRequestServerInfo serverInfo = _iisContainerServerInfoFactory.Create();
            ServerSupplementalData supplementalData = IISContainerServerSupplementalData.Create(
                serverInfo, _environmentWrap, _runtimeUtil, _registryWrap);
            SensorsApplicationInfo appInfo = _applicationInfoFactory.Create();

            return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
        }

        /// <summary>
        /// Uses the same steps and collaborators as CreateIisOnlyEnvironment, so both produce
        /// environments of identical shape; only the caller's choice of method separates the two
        /// cases.
        /// </summary>
        public ISensorsEnvironment CreateContainerEnvironment()
        {
            IRequestServerInfo serverInfo = _iisContainerServerInfoFactory.Create();
            ServerSupplementalData supplementalData = IISContainerServerSupplementalData.Create(
                serverInfo, _environmentWrap, _runtimeUtil, _registryWrap);
            SensorsApplicationInfo appInfo = _applicationInfoFactory.Create();

            return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
        }

        /// <summary>
        /// The OWIN and .NET Core paths build their supplemental data without seeing the server
        /// info, so the order of the first two steps does not matter there.
        /// </summary>
        public ISensorsEnvironment CreateOwinEnvironment()
        {
            IRequestServerInfo serverInfo = _owinServerInfoFactory.Create();
            ServerSupplementalData supplementalData = OwinSupplementalData.Create(_environmentWrap,
                _runtimeUtil);
            SensorsApplicationInfo appInfo = _applicationInfoFactory.Create();

            return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
        }

        /// <summary>
        /// Server info comes from the App Service factory, while application naming still depends
        /// on the Azure variables read by the application info factory.
        /// </summary>
        public ISensorsEnvironment CreateAzureEnvironment()
        {
            IRequestServerInfo serverInfo = _appServiceServerInfoFactory.Create();
            ServerSupplementalData supplementalData = AzureServerSupplementalData.Create(
                _environmentWrap, _runtimeUtil);
            SensorsApplicationInfo appInfo = _applicationInfoFactory.Create();

            return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
        }

        public ISensorsEnvironment CreateNetCoreEnvironment()
        {
            IRequestServerInfo serverInfo = _netCoreServerInfoFactory.Create();
            ServerSupplementalData supplementalData = NetCoreSupplementalData.Create(_environmentWrap,
                _runtimeUtil);
            SensorsApplicationInfo appInfo = _applicationInfoFactory.Create();

            return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
        }
    }
}
