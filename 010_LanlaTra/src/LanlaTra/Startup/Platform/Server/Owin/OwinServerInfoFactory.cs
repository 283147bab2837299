/*
 * Builds the server identity for OWIN hosts, and the type is always "owin". The path comes from
 * "server.path", else the detected process path. The name comes from "server.name", else the
 * machine name. Each value is read again on every Create call and passed to UnifiedServerInfo.
 */
namespace LanlaTra.Startup.Platform.Server.Owin
{
    using DalteNo.Configurations;
    using DalteNo.Wrappers;
    using Telrario.TeamServer.Interfaces;

    /// <summary>
    /// Factory used to create instance of IServerInfo for OWIN platforms.
    /// </summary>
    public class OwinServerInfoFactory : IServerInfoFactory
    {
        private readonly IConfiguration _config;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IServerPathFactory _serverPathFactory;

        /// <summary>
        /// Constructor
        /// </summary>
        public OwinServerInfoFactory(IConfiguration config, IEnvironmentWrap environmentWrap, IServerPathFactory serverPathFactory)
        {
            _config = config;
            _environmentWrap = environmentWrap;
            _serverPathFactory = serverPathFactory;
        }

        /// <inheritdoc />
        public IRequestServerInfo Create()
        {
            var serverPath = this.GetServerPath();
            var serverName = this.GetServerName();

            return new UnifiedServerInfo("owin", serverPath, serverName);
        }

        private string GetServerName()
        {
            var serverNameConfig = _config.GetStringValue("server.name");
            // A blank setting counts as missing, so an empty server.name falls back to the machine
            // name.
            if (serverNameConfig != null && !string.IsNullOrEmpty(serverNameConfig))
            {
                return serverNameConfig;
            }

            return _environmentWrap.MachineName;
        }

        private string GetServerPath()
        {
            var serverPathConfig = _config.GetStringValue("server.path");
            if (serverPathConfig != null && !string.IsNullOrEmpty(serverPathConfig))
            {
                return serverPathConfig;
            }

            // The detected path is used as returned. No w3wp rewriting or Azure label is applied
            // here, unlike in the IIS and .NET Core factories.
            return _serverPathFactory.GetServerPath();
        }
    }
}
