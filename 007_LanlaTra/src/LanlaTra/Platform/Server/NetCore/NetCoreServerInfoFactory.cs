/*
 * Produces the request server info for a .NET Core process that is not hosted by IIS. Name, path
 * and type are each chosen by precedence: an explicit config value comes first, then
 * Azure-specific values when the runtime reports an Azure environment, and otherwise local machine
 * or process values. The same Azure flag drives all three choices, so on Azure they stay
 * consistent with one another.
 */
#nullable enable
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Platform;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
using NLog;

namespace LanlaTra.Platform.Server.NetCore
{
    /// <summary>
    /// Creates server info from inside of a non-iis .net core app
    /// </summary>
    public class NetCoreServerInfoFactory : IServerInfoFactory
    {
        private readonly IConfiguration _config;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IServerPathFactory _serverPathFactory;
        private readonly IAzureAppServerNameProvider _azureAppServerNameProvider;

        public NetCoreServerInfoFactory(
            IConfiguration config,
            IRuntimeUtil runtimeUtil,
            IEnvironmentWrap environmentWrap,
            IServerPathFactory serverPathFactory,
            IAzureAppServerNameProvider azureAppServerNameProvider)
        {
            _config = config;
            _runtimeUtil = runtimeUtil;
            _environmentWrap = environmentWrap;
            _serverPathFactory = serverPathFactory;
            _azureAppServerNameProvider = azureAppServerNameProvider;
        }

        /// <summary>
        /// Each call re-reads config and the runtime flags; this class caches nothing between
        /// calls.
        /// </summary>
        public IRequestServerInfo Create()
        {
            var serverName = GetServerName();
            var serverPath = GetServerPath();
            return new UnifiedServerInfo(GetServerType(), serverPath, serverName);
        }

        private string GetServerName()
        {
            var name = GetCustomServerName();

            // The Azure name provider is consulted only when no config name exists and the runtime
            // is on Azure. A null result falls through to the machine name, but an empty string
            // from the provider is kept, because only null triggers the fallback.
            if (name == null && _runtimeUtil.AzureEnvironment)
            {
                name = _azureAppServerNameProvider.GetServerName();
            }

            if (name == null)
            {
                name = _environmentWrap.MachineName;
            }

            return name;
        }

        private string? GetCustomServerName()
        {
            // An empty config value is turned into null so that GetServerName's null checks treat
            // it as unset.
            var name = _config.GetStringValue("server.name");

            if (string.IsNullOrEmpty(name) == false)
            {
                return name;
            }

            return null;
        }

        private string GetServerPath()
        {
            var serverConfigPath = _config.GetStringValue("server.path");
            if (string.IsNullOrEmpty(serverConfigPath) == false)
            {
                return serverConfigPath;
            }

            // Off Azure, the real process path from the path factory is used. On Azure, the fixed
            // label at the end is used instead.
            if (_runtimeUtil.AzureEnvironment == false)
            {
                return _serverPathFactory.GetServerPath();
            }

            return "Azure Web App (.NET Core)";
        }

        private string GetServerType()
        {
            // If we're running on Azure, set type to azure
            if (_runtimeUtil.AzureEnvironment)
            {
                // This matches the type string that the App Service factory reports, so both
                // factories describe Azure hosts the same way.
                return "azurepaas";
            }

            return "dotnet-core";
        }
    }
}
