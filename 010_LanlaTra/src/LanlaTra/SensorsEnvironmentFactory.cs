/*
 * Builds an ISensorsEnvironment for one of five hosting setups, with one Create method for each
 * setup the method names indicate. Each method follows the same sequence. Where needed it first
 * resolves a server path. It then builds a host-specific server info object from the injected
 * configuration and environment services and derives supplemental data, which for the two IIS
 * container variants comes from that server info. Finally it asks the application info factory for
 * the application details and wraps all three in a new SensorsEnvironment. The factory itself
 * keeps only readonly dependencies, so each call builds fresh objects.
 */
using DalteNo.Configurations;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Platform.Server;
using System;
using System.IO;

namespace LanlaTra
{
    /// <summary>
    /// Factory to create the server class based on what environment we're running in.
    /// </summary>
    public class SensorsEnvironmentFactory
    {
        private readonly IConfiguration _config;
        private readonly IEnvironment _environment;
        private readonly IRegistry _registry;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IServerPathFactory _serverPathFactory;
        private readonly ISensorsApplicationInfoFactory _applicationInfoFactory;

        public SensorsEnvironmentFactory(IConfiguration config, IEnvironment environment, IRegistry registry,
            IRuntimeUtil runtimeUtil, IServerPathFactory serverPathFactory,
            ISensorsApplicationInfoFactory applicationInfoFactory)
        {
            _config = config;
            _environment = environment;
            _registry = registry;
            _runtimeUtil = runtimeUtil;
            _serverPathFactory = serverPathFactory;
            _applicationInfoFactory = applicationInfoFactory;
        }

        public ISensorsEnvironment CreateIisOnlyEnvironment()
        {
            // A path ending in w3wp.exe, compared case-insensitively, is replaced with
            // inetsrv\w3wp.exe under the system folder. For example, a system folder of
            // C:\Windows\System32 gives C:\Windows\System32\inetsrv\w3wp.exe. Any other path is
            // used unchanged.
            var dockerServerPath = _serverPathFactory.GetServerPath();
            var serverPath = dockerServerPath.EndsWith("w3wp.exe", StringComparison.OrdinalIgnoreCase)
                ? Path.Combine(_environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "w3wp.exe")
                : dockerServerPath;

            var serverInfo = new IISContainerServerInfo(_config, _environment, _registry, serverPath);
            var serverData = IISContainerServerSupplementalData.Create(serverInfo, _environment, _registry);
            var applicationInfo = _applicationInfoFactory.Create();

            return new SensorsEnvironment(serverInfo, serverData, applicationInfo);
        }

        public ISensorsEnvironment CreateContainerEnvironment()
        {
            var dockerServerPath = _serverPathFactory.GetServerPath();

            // Unlike the IIS-only variant, the path is passed through exactly as reported, even
            // when it points at w3wp.exe.
            var serverInfo = new IISContainerServerInfo(_config, _environment, _registry, dockerServerPath);
            var serverData = IISContainerServerSupplementalData.Create(serverInfo, _environment, _registry);
            var applicationInfo = _applicationInfoFactory.Create();

            return new SensorsEnvironment(serverInfo, serverData, applicationInfo);
        }

        public ISensorsEnvironment CreateOwinEnvironment()
        {
            var serverPath = _serverPathFactory.GetServerPath();

            var serverInfo = new OwinServerInfo(_config, _environment, serverPath);
            // OWIN supplemental data comes from the environment and runtime utilities rather than
            // from serverInfo.
            var serverData = OwinSupplementalData.Create(_environment, _runtimeUtil);
            var applicationInfo = _applicationInfoFactory.Create();

            return new SensorsEnvironment(serverInfo, serverData, applicationInfo);
        }

        public ISensorsEnvironment CreateAzureEnvironment()
        {
            // No server path is looked up here; Azure server info is built from configuration and
            // environment alone.
            var serverInfo = new AzureAppServiceServerInfo(_config, _environment);
            var serverData = AzureServerSupplementalData.Create(_environment);
            var applicationInfo = _applicationInfoFactory.Create();
            return new SensorsEnvironment(serverInfo, serverData, applicationInfo);
        }

        public ISensorsEnvironment CreateNetCoreEnvironment()
        {
            var serverPath = _serverPathFactory.GetServerPath();
            var serverInfo = new NetCoreServerInfo(_config, _runtimeUtil, _environment, serverPath);
            var serverData = NetCoreSupplementalData.Create(_environment, _runtimeUtil);
            var applicationInfo = _applicationInfoFactory.Create();
            return new SensorsEnvironment(serverInfo, serverData, applicationInfo);
        }
    }
}
