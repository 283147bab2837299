/*
 * Assembles an ISensorsEnvironment for one hosting model by pairing a host-specific server info
 * factory with matching supplemental data and the shared application info. Each Create method
 * keeps the same order: build the server info, build the supplemental data, ask the application
 * info factory, then wrap all three in a SensorsEnvironment. The caller picks the host by choosing
 * which method to call; nothing here detects it. Each call builds new objects, and nothing is
 * cached between calls.
 */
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
        //Env Data
        private readonly IEnvironmentWrap _environmentWrap;
        /// <summary>
        /// The registry and runtime wrappers are consumed only by the supplemental data builders,
        /// not by the server info factories.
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


        /// <summary>
        /// The IIS/container supplemental data also receives the server info just created, so both
        /// describe the same server.
        /// </summary>
        public ISensorsEnvironment CreateIisOnlyEnvironment()
        {
            var serverInfo = _iisContainerServerInfoFactory.Create();
            var supplementalData = IISContainerServerSupplementalData.Create(serverInfo, _environmentWrap, _registryWrap);
            var appInfo = _applicationInfoFactory.Create();
            return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
        }

        /// <summary>
        /// Builds the same combination of server info factory and supplemental data as
        /// CreateIisOnlyEnvironment.
        /// </summary>
        public ISensorsEnvironment CreateContainerEnvironment()
        {
            var serverInfo = _iisContainerServerInfoFactory.Create();
            var supplementalData = IISContainerServerSupplementalData.Create(serverInfo, _environmentWrap, _registryWrap);
            var appInfo = _applicationInfoFactory.Create();
            return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
        }

        public ISensorsEnvironment CreateOwinEnvironment()
        {
            var serverInfo = _owinServerInfoFactory.Create();
            var supplementalData = OwinSupplementalData.Create(_environmentWrap, _runtimeUtil);
            var appInfo = _applicationInfoFactory.Create();
            return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
        }

        /// <summary>
        /// Azure supplemental data is built from the environment wrapper alone, with no registry or
        /// runtime input.
        /// </summary>
        public ISensorsEnvironment CreateAzureEnvironment()
        {
            var serverInfo = _appServiceServerInfoFactory.Create();
            var supplementalData = AzureServerSupplementalData.Create(_environmentWrap);
           
            var appInfo = _applicationInfoFactory.Create();
            return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
        }

        /// <summary>
        /// Like the OWIN case, .NET Core supplemental data takes both the environment and runtime
        /// wrappers.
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
