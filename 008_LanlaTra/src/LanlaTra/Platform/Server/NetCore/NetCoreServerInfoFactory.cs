/*
 * Builds the server identity for .NET Core hosts, switching on runtimeUtil.AzureEnvironment. The
 * server type is "azurepaas" on Azure and "dotnet-core" elsewhere. The name is taken from
 * configuration, then from the Azure name provider (only on Azure), then from the machine name.
 * The path is taken from configuration, then from the executable path off Azure or a fixed label
 * on Azure.
 */
using DalteNo.Configurations;
using DalteNo.Platform;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
using NLog;
namespace LanlaTra.Platform.Server.NetCore
{
    public class NetCoreServerInfoFactory : IServerInfoFactory
    {
        private readonly IConfiguration _config;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IServerPathFactory _serverPathFactory;
        private readonly IAzureAppServerNameProvider _azureAppServerNameProvider;

        ///<inheritdoc />
        public NetCoreServerInfoFactory(IConfiguration config, IRuntimeUtil runtimeUtil, IEnvironmentWrap environmentWrap, IServerPathFactory serverPathFactory, IAzureAppServerNameProvider azureAppServerNameProvider)
        {
            _config = config;
            _runtimeUtil = runtimeUtil;
            _environmentWrap = environmentWrap;
            _serverPathFactory = serverPathFactory;
            _azureAppServerNameProvider = azureAppServerNameProvider;
        }

        ///<inheritdoc />
        public IRequestServerInfo Create()
        {
            var serverName = GetServerName();
            var serverPath = GetServerPath();
            return new UnifiedServerInfo(GetServerType(), serverPath, serverName);
        }

        private string GetServerName()
        {
            string name = GetCustomServerName();
            // Unlike the App Service factory, a configured name is used even when it equals the
            // machine name. The provider is consulted only when no name is configured and the
            // process runs on Azure.
            if (name == null && _runtimeUtil.AzureEnvironment)
            {
                name = _azureAppServerNameProvider.GetServerName();
            }
            // Only null falls through here, so an empty string from the provider is returned as
            // the name.
            return name ?? _environmentWrap.MachineName;
        }

        private string GetCustomServerName()
        {
            string configName = _config.GetStringValue("server.name");
            if (!string.IsNullOrEmpty(configName))
            {
                return configName;
            }

            // An empty configured value becomes null so that the null checks in GetServerName
            // treat it as absent.
            return null;
        }

        private string GetServerPath()
        {
            string configPath = _config.GetStringValue("server.path");
            if (!string.IsNullOrEmpty(configPath))
            {
                return configPath;
            }

            // Off Azure, the executable path from the server path factory is reported as-is.
            if (!_runtimeUtil.AzureEnvironment)
            {
                return _serverPathFactory.GetServerPath();
            }

            return "Azure Web App (.NET Core)";
        }

        private string GetServerType()
        {
            if (_runtimeUtil.AzureEnvironment)
            {
                return "azurepaas";
            }
            return "dotnet-core";
        }
    }
}
