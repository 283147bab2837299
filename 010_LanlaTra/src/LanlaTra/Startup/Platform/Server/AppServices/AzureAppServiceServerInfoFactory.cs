using DalteNo.Configurations;
using DalteNo.Platform;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
using NLog;

namespace LanlaTra.Startup.Platform.Server.AppServices
{
    /// <summary>
    /// Server info service for Azure App Services.
    /// </summary>
    public class AzureAppServiceServerInfoFactory : IServerInfoFactory
    {
        private readonly IConfiguration _config;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IAzureAppServerNameProvider _azureAppServerNameProvider;

        public AzureAppServiceServerInfoFactory(IConfiguration config, IEnvironmentWrap environmentWrap, IAzureAppServerNameProvider azureAppServerNameProvider)
        {
            _config = config;
            _environmentWrap = environmentWrap;
            _azureAppServerNameProvider = azureAppServerNameProvider;
        }

        /// <summary>
        /// Creates the server info for Azure App Services.
        /// </summary>
        /// <returns>The server info.</returns>
        public IRequestServerInfo Create()
        {
            var serverName = GetServerName();

            // The server type is always "azurepaas" for this factory, regardless of configuration.
            return new UnifiedServerInfo("azurepaas", GetServerPath(), serverName);
        }

        /// <summary>
        /// Gets the server name from configuration or from the environment.
        /// </summary>
        /// <returns>The server name.</returns>
        private string GetServerName()
        {
            var serverNameFromConfiguration = _config.GetStringValue("server.name");

            // If the server name has been configured and it does not equal the local machine name
            // then we will use it.
            if (string.IsNullOrEmpty(serverNameFromConfiguration) == false &&
                serverNameFromConfiguration != _environmentWrap.MachineName)
            {
                return serverNameFromConfiguration;
            }

            // Attempt to resolve the name from the azure container name function.
            var azureServerName = _azureAppServerNameProvider.GetServerName();

            // The null check is redundant with IsNullOrEmpty but harmless.
            if (azureServerName != null &&
                string.IsNullOrEmpty(azureServerName) == false)
            {
                return azureServerName;
            }

            // Return the machine name.
            return _environmentWrap.MachineName;
        }

        /// <summary>
        /// Gets the server path from configuration or from a default value.
        /// </summary>
        /// <returns>The server path.</returns>
        private string GetServerPath()
        {
            var serverPathFromConfiguration = _config.GetStringValue("server.path");

            // Empty or missing configuration yields the fixed default path.
            if (serverPathFromConfiguration != null &&
                string.IsNullOrEmpty(serverPathFromConfiguration) == false)
            {
                return serverPathFromConfiguration;
            }

            return "Azure Web App";
        }
    }
}
