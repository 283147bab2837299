/*
 * Builds a UnifiedServerInfo for a .NET Core host, choosing between Azure App Service and
 * standalone behaviour based on IRuntimeUtil.AzureEnvironment. On Azure the type is azurepaas and
 * the path is a fixed label. A missing server.name is then derived from WEBSITE_OWNER_NAME and
 * REGION_NAME. Elsewhere the type is dotnet-core and the path comes from the path factory.
 * Configured server.name and server.path take precedence over these, and the machine name is the
 * last fallback for the name.
 */
using DalteNo.Configurations;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Platform.Server.NetCore
{
    public class NetCoreServerInfoFactory : IServerInfoFactory
    {
        private readonly IConfiguration _config;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IServerPathFactory _serverPathFactory;

        public NetCoreServerInfoFactory(
            IConfiguration config,
            IRuntimeUtil runtimeUtil,
            IEnvironmentWrap environmentWrap,
            IServerPathFactory serverPathFactory)
        {
            _config = config;
            _runtimeUtil = runtimeUtil;
            _environmentWrap = environmentWrap;
            _serverPathFactory = serverPathFactory;
        }

        public IRequestServerInfo Create()
        {
            string serverName = GetServerName();
            string serverPath = GetServerPath();

            return new UnifiedServerInfo(GetServerType(), serverPath, serverName);
        }

        private string GetServerName()
        {
            string serverName = GetCustomServerName();
            // Owner-name parsing runs only on Azure. A configured name equal to the machine name
            // is kept, unlike in the Azure App Service factory.
            if (serverName == null && _runtimeUtil.AzureEnvironment)
            {
                serverName = BuildDefaultAppServiceServerName();
            }

            return serverName ?? _environmentWrap.MachineName;
        }

        private string GetCustomServerName()
        {
            string serverName = _config.GetStringValue("server.name");
            if (!string.IsNullOrEmpty(serverName))
            {
                return serverName;
            }

            return null;
        }

        private string BuildDefaultAppServiceServerName()
        {
            string ownerName = _environmentWrap.GetEnvironmentVariable("WEBSITE_OWNER_NAME");
            string regionName = _environmentWrap.GetEnvironmentVariable("REGION_NAME");

            if (ownerName != null && !string.IsNullOrEmpty(ownerName))
            {
                string[] webspaceNameNoColor = ownerName.Split('+');
                if (webspaceNameNoColor.Length == 2)
                {
                    ownerName = webspaceNameNoColor[1].Replace("webspace", "");
                    int dash = ownerName.IndexOf("-", System.StringComparison.Ordinal);
                    // Example: "abc+shop-EastUSwebspace" with no REGION_NAME gives "shop -
                    // EastUS". A missing dash, or one at index 0 or 1, gives null.
                    if (dash > 1)
                    {
                        var name = ownerName.Substring(0, dash);
                        if (string.IsNullOrEmpty(regionName))
                        {
                            regionName = ownerName.Substring(dash + 1);
                        }

                        return name + " - " + regionName;
                    }
                }
            }

            // Null rather than the machine name, so GetServerName applies a single fallback.
            return null;
        }

        private string GetServerPath()
        {
            string serverPath = _config.GetStringValue("server.path");
            if (serverPath != null && !string.IsNullOrEmpty(serverPath))
            {
                return serverPath;
            }

            // The path factory is used only outside Azure.
            if (!_runtimeUtil.AzureEnvironment)
            {
                return _serverPathFactory.GetServerPath();
            }

            return "Azure Web App (.NET Core)";
        }

        private string GetServerType()
        {
            // The same flag drives name parsing and the path, so all three values change together.
            return _runtimeUtil.AzureEnvironment
                ? "azurepaas"
                : "dotnet-core";
        }
    }
}
