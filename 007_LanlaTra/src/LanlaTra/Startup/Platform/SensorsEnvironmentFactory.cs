/*
 * Assembles an ISensorsEnvironment for one hosting model per call. Each Create method pairs a
 * host-specific server-info factory and supplemental-data builder with application info from the
 * shared ISensorsApplicationInfoFactory. The caller picks the method that matches the host, since
 * nothing here inspects the environment to decide. Application info is built the same way for
 * every host, while the registry wrapper is used only by the IIS and container paths.
 */
using DalteNo.Wrappers;
using LanlaTra.Startup.Platform.Server.AppServices;
using LanlaTra.Startup.Platform.Server.IIS;
using LanlaTra.Startup.Platform.Server.NetCore;
using LanlaTra.Startup.Platform.Server.Owin;
using IRuntimeUtil = DalteNo.Utilities.IRuntimeUtil;

namespace LanlaTra.Startup.Platform
{
    public class SensorsEnvironmentFactory
    {
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IRegistryWrap _registryWrap;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly ISensorsApplicationInfoFactory _applicationInfoFactory;
        private readonly AzureAppServiceServerInfoFactory _appServiceServerInfoFactory;
        /// <summary>
        /// Shared by the IIS-only and container paths, which therefore report server info the same
        /// way.
        /// </summary>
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

        public ISensorsEnvironment CreateIisOnlyEnvironment()
        {
            // Server info is created first because the IIS/container supplemental data is derived
            // from it.
            var serverInfo = _iisContainerServerInfoFactory.Create();
            var supplementalData = IISContainerServerSupplementalData.Create(serverInfo, _environmentWrap, _runtimeUtil, _registryWrap);
            var appInfo = _applicationInfoFactory.Create();
            return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
        }

        /// <summary>
        /// Body matches CreateIisOnlyEnvironment step for step, so IIS-only and container hosts
        /// yield equivalent environments.
        /// </summary>
        public ISensorsEnvironment CreateContainerEnvironment()
        {
            var serverInfo = _iisContainerServerInfoFactory.Create();
            var supplementalData = IISContainerServerSupplementalData.Create(serverInfo, _environmentWrap, _runtimeUtil, _registryWrap);
            var appInfo = _applicationInfoFactory.Create();
            return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
        }

        public ISensorsEnvironment CreateOwinEnvironment()
        {
            var serverInfo = _owinServerInfoFactory.Create();
            // Unlike the IIS path, OWIN supplemental data is built from the environment and
            // runtime wrappers only, independent of the server info above.
            var supplementalData = OwinSupplementalData.Create(_environmentWrap, _runtimeUtil);
            var appInfo = _applicationInfoFactory.Create();
            return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
        }

        public ISensorsEnvironment CreateAzureEnvironment()
        {
            // Uses the App Service server-info factory; the supplemental data again comes only
            // from the environment and runtime wrappers.
            var serverInfo = _appServiceServerInfoFactory.Create();
            var supplementalData = AzureServerSupplementalData.Create(_environmentWrap, _runtimeUtil);
            var appInfo = _applicationInfoFactory.Create();
            return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
        }

        public ISensorsEnvironment CreateNetCoreEnvironment()
        {
            var serverInfo = _netCoreServerInfoFactory.Create();
            var supplementalData = NetCoreSupplementalData.Create(_environmentWrap, _runtimeUtil);
            // With SensorsApplicationInfoFactory, every Create call re-reads configuration and the
            // startup context rather than reusing an earlier result.
            var appInfo = _applicationInfoFactory.Create();
            return new SensorsEnvironment(serverInfo, supplementalData, appInfo);
        }
    }
}
