#nullable enable
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Platform;
using DalteNo.Web;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Platform.Server.AppServices
{
    /// <summary>
    /// Factory for creating a IRequestServerInfo object for Azure App Services
    /// </summary>
    public class AzureAppServiceServerInfoFactory : IServerInfoFactory
    {
        private readonly IConfiguration _config;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IAzureAppServerNameProvider _azureAppServerNameProvider;

        public AzureAppServiceServerInfoFactory(
            IConfiguration config,
            IEnvironmentWrap environmentWrap,
            IAzureAppServerNameProvider azureAppServerNameProvider)
        {
            _config = config;
            _environmentWrap = environmentWrap;
            _azureAppServerNameProvider = azureAppServerNameProvider;
        }

        /// <summary>
        /// The server type is always "azurepaas", whatever the configuration says.
        /// </summary>
        public IRequestServerInfo Create()
        {
            var serverName = GetServerName();
            return new UnifiedServerInfo("azurepaas", GetServerPath(), serverName);
        }

        private string GetServerName()
        {
            // If server name is set in the config, report that (most specific)
            var customServerName = _config.GetStringValue("server.name");
            // A configured name equal to the machine name is ignored, so the app name below takes
            // precedence over it.
            if (string.IsNullOrEmpty(customServerName) == false && customServerName != _environmentWrap.MachineName)
            {
                return customServerName;
            }

            // Precedence after configuration: the Azure app name, then the machine name. Null and
            // empty values are both skipped.
            var appServerName = _azureAppServerNameProvider.GetServerName();
            // If it exists, report the App Name instead of the default name provided by Kudu  (more specific)
            if (appServerName != null && string.IsNullOrEmpty(appServerName) == false)
            {
                return appServerName;
            }

            // If all else fails, set it to the name of the computer the container is running on (most generic)
            return _environmentWrap.MachineName;
        }

        private string GetServerPath()
        {
            var serverPath = _config.GetStringValue("server.path");
            // An empty configured path counts as unset and falls back to the fixed "Azure Web App"
            // label.
            if (string.IsNullOrEmpty(serverPath) == false)
            {
                return serverPath;
            }

            return "Azure Web App";
        }
    }
}
