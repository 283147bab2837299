/*
 * Builds the identity reported for a server running on Azure App Service, and always tags it with
 * the server type "azurepaas". Create resolves the name first and then the path. Each of those
 * prefers a configured value and only then falls back to other sources.
 */
using DalteNo.Configurations;
using DalteNo.Platform;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
namespace LanlaTra.Platform.Server.AppServices
{
    /// <summary>
    /// Concrete <see cref="IServerInfoFactory"/>
    /// </summary>
    public class AzureAppServiceServerInfoFactory : IServerInfoFactory
    {
        private readonly IConfiguration _config;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IAzureAppServerNameProvider _azureAppServerNameProvider;

        /// <summary>
        /// Constructor
        /// </summary>
        public AzureAppServiceServerInfoFactory(IConfiguration config, IEnvironmentWrap environmentWrap, IAzureAppServerNameProvider azureAppServerNameProvider)
        {
            _config = config;
            _environmentWrap = environmentWrap;
            _azureAppServerNameProvider = azureAppServerNameProvider;
        }

        ///<inheritdoc/>
        public IRequestServerInfo Create()
        {
            var serverName = GetServerName();
            var serverPath = GetServerPath();
            var r = new UnifiedServerInfo("azurepaas", serverPath, serverName);
            return r;
        }

        /// <summary>
        /// Tries three sources in order: configuration, then the Azure name provider, then the
        /// machine name.
        /// </summary>
        private string GetServerName()
        {
            string configName = _config.GetStringValue("server.name");
            // A configured name counts only when it is non-empty and differs from the machine
            // name. For example, "server.name" = "web01" on machine "web01" falls through to the
            // provider.
            if (!string.IsNullOrEmpty(configName) && configName != _environmentWrap.MachineName)
            {
                return configName;
            }
            string providerName = _azureAppServerNameProvider.GetServerName();
            // A null or empty provider result falls back to the machine name.
            if (!string.IsNullOrEmpty(providerName))
            {
                return providerName;
            }
            return _environmentWrap.MachineName;
        }

        private string GetServerPath()
        {
            // With no "server.path" set, the fixed label below is reported as the path.
            string configPath = _config.GetStringValue("server.path");
            if (!string.IsNullOrEmpty(configPath))
            {
                return configPath;
            }

            return "Azure Web App";
        }
    }
}
