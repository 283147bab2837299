/*
 * Bundles server info, supplemental data and application info into one LocalClientEnvironment.
 * LocalClientEnvironmentFactory picks the server description per hosting model: Docker with IIS,
 * Azure App Service, or .NET Core. Each factory method builds the server info, then the
 * supplemental data, and passes both to the constructor, which creates the application info itself
 * from config. Disposal only records that it happened.
 */
namespace ZalriDex
{
    using System;

    using DalteNo.CommonConfig;
    using DalteNo.SensorsMessages;
    using DalteNo.TeamServer;
    using DalteNo.TeamServerMessages;
    using DalteNo.Wrappers;
    using LanlaTra.Sensors;

    public class LocalClientEnvironment : IDisposable
    {
        /// <summary>
        /// Guards repeated Dispose calls; no other resource is released.
        /// </summary>
        private bool _disposed;

        private readonly Config _config;
        private readonly IEnvironment _environment;
        private readonly SensorsInitState _sensorsInitState;

        #region Properties

        public IRequestServerInfo ServerInfo { get; private set; }

        public IRequestApplicationInfo AppInfo { get; private set; }

        public ServerSupplementalData SupplementalData { get; private set; }

        #endregion Properties

        public LocalClientEnvironment(IRequestServerInfo serverInfo, ServerSupplementalData supplementalData,
            Config config, AppInfo appInfo, IEnvironment environment, SensorsInitState sensorsInitState)
        {
            _config = config;
            _environment = environment;
            _sensorsInitState = sensorsInitState;

            ServerInfo = serverInfo;
            SupplementalData = supplementalData;
            // Built without Features, so the feature-aware config lookups receive null.
            AppInfo = new LocalClientApplicationInfo(_config, _environment, appInfo);
        }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Later calls return early once the flag is set; subclasses may override to add their own
        /// cleanup.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        #endregion IDisposable Members
    }

    public class LocalClientEnvironmentFactory
    {
        public static LocalClientEnvironment CreateDockerEnvironment(Config config, AppInfo appInfo, IEnvironment environment, IRegistry registry, SensorsInitState sensorsInitState)
        {
            // The process path drives IIS type detection in IISContainerServerInfo.
            var serverPath = LanlaTra.Sensors.Utilities.CmdUtil.ServerPath;
            var serverInfo = new IISContainerServerInfo(config, environment, registry, serverPath);
            // Must follow serverInfo, because its ServerType decides whether an IIS container
            // version is looked up.
            var supplementalData = IISContainerServerSupplementalData.Create(serverInfo, environment, registry);

            return new LocalClientEnvironment(serverInfo, supplementalData, config, appInfo, environment, sensorsInitState);
        }

        public static LocalClientEnvironment CreateAzureEnvironment(Config config, AppInfo appInfo, IEnvironment environment, SensorsInitState sensorsInitState)
        {
            var serverInfo = new AzureAppServiceServerInfo(config, environment);
            // Azure supplemental data depends only on the environment, not on the server info.
            var supplementalData = AzureServerSupplementalData.Create(environment);

            return new LocalClientEnvironment(serverInfo, supplementalData, config, appInfo, environment, sensorsInitState);
        }

        public static LocalClientEnvironment CreateNetCoreEnvironment(Config config, AppInfo appInfo, IEnvironment environment, SensorsInitState sensorsInitState)
        {
            var serverPath = LanlaTra.Sensors.Utilities.CmdUtil.ServerPath;
            // Same order as the Docker path: server info first, then supplemental data built from
            // it.
            var serverInfo = new NetCoreServerInfo(config, environment, serverPath);
            var supplementalData = NetCoreSupplementalData.Create(serverInfo, environment);

            return new LocalClientEnvironment(serverInfo, supplementalData, config, appInfo, environment, sensorsInitState);
        }
    }
}
