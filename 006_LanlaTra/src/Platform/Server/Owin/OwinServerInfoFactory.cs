/*
 * Creates an OWIN UnifiedServerInfo whose path and name come from configuration when set, and
 * otherwise from the injected path factory and the machine name.
 */
using DalteNo.Configurations;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Platform.Server.Owin
{
    public class OwinServerInfoFactory : IServerInfoFactory
    {
        private readonly IConfiguration _config;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IServerPathFactory _serverPathFactory;

        public OwinServerInfoFactory(IConfiguration config, IEnvironmentWrap environmentWrap, IServerPathFactory serverPathFactory)
        {
            _config = config;
            _environmentWrap = environmentWrap;
            _serverPathFactory = serverPathFactory;
        }
        
        /// <summary>
        /// The server type is fixed to "owin"; the path and name are resolved independently.
        /// </summary>
        public IRequestServerInfo Create()
        {
            var serverPath = GetServerPath();
            var serverName = GetServerName();

            return new UnifiedServerInfo("owin", serverPath, serverName);
        }

        /// <summary>
        /// An empty server.name also falls back to the machine name.
        /// </summary>
        private string GetServerName()
        {
            var serverName = _config.GetStringValue("server.name");
            if (serverName != null && !string.IsNullOrEmpty(serverName))
            {
                return serverName;
            }
            return _environmentWrap.MachineName;
        }
        
        /// <summary>
        /// An empty server.path counts as unset, so only a non-empty override bypasses the path
        /// factory's own detection.
        /// </summary>
        private string GetServerPath()
        {
            var serverPath = _config.GetStringValue("server.path");
            if (serverPath != null && !string.IsNullOrEmpty(serverPath))
            {
                return serverPath;
            }
            return _serverPathFactory.GetServerPath();
        }
    }
}
