/*
 * Builds the server identity for .NET Core hosts, where Azure detection decides the fallbacks. The
 * name comes from "server.name", else an Azure-provided name when running in Azure, else the
 * machine name. The path comes from "server.path", else a fixed Azure label, else the detected
 * process path. The type is "azurepaas" in Azure and "dotnet-core" otherwise. All three values are
 * resolved on each Create call and passed to UnifiedServerInfo.
 */
namespace LanlaTra.Startup.Platform.Server.NetCore
{
    using DalteNo.Configurations;
    using DalteNo.Platform;
    using DalteNo.Utilities;
    using DalteNo.Wrappers;
    using Telrario.TeamServer.Interfaces;

    /// <summary>
    /// Factory which builds server info object for dotnet core platform.
    /// </summary>
    public class NetCoreServerInfoFactory : IServerInfoFactory
    {
        private readonly IConfiguration _config;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IServerPathFactory _serverPathFactory;
        private readonly IAzureAppServerNameProvider _azureAppServerNameProvider;

        /// <summary>
        /// Constructor
        /// </summary>
        public NetCoreServerInfoFactory(IConfiguration config, IRuntimeUtil runtimeUtil, IEnvironmentWrap environmentWrap, IServerPathFactory serverPathFactory, IAzureAppServerNameProvider azureAppServerNameProvider)
        {
            _config = config;
            _runtimeUtil = runtimeUtil;
            _environmentWrap = environmentWrap;
            _serverPathFactory = serverPathFactory;
            _azureAppServerNameProvider = azureAppServerNameProvider;
        }

        /// <inheritdoc />
        public IRequestServerInfo Create()
        {
            var serverName = this.GetServerName();
            var serverPath = this.GetServerPath();

            return new UnifiedServerInfo(this.GetServerType(), serverPath, serverName);
        }

        private string GetServerName()
        {
            var serverName = this.GetCustomServerName();

            // The Azure provider is asked only when no custom name is configured. If it returns
            // null, the machine name is used.
            if (serverName == null && _runtimeUtil.AzureEnvironment)
            {
                serverName = _azureAppServerNameProvider.GetServerName();
            }

            return serverName ?? _environmentWrap.MachineName;
        }

        private string GetCustomServerName()
        {
            var serverName = _config.GetStringValue("server.name");
            // An empty setting is turned into null so the ?? chain in GetServerName treats it as
            // absent.
            return string.IsNullOrEmpty(serverName) ? null : serverName;
        }

        private string GetServerPath()
        {
            var serverPath = _config.GetStringValue("server.path");
            if (serverPath != null && !string.IsNullOrEmpty(serverPath))
            {
                return serverPath;
            }

            // In Azure the path is a fixed descriptive label, not a file path, so "server.path" is
            // the only way to report a real path there.
            if (_runtimeUtil.AzureEnvironment)
            {
                return "Azure Web App (.NET Core)";
            }

            return _serverPathFactory.GetServerPath();
        }

        private string GetServerType()
        {
            return _runtimeUtil.AzureEnvironment ? "azurepaas" : "dotnet-core";
        }
    }
}
