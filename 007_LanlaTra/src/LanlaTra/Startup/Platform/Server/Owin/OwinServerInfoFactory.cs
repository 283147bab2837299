/*
 * Describes an OWIN host with the fixed type owin. The path comes from server.path or the detected
 * executable, and the name from server.name or the machine name.
 */
using DalteNo.Configurations;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
using LanlaTra.Startup.Platform.Server;

namespace LanlaTra.Startup.Platform.Server.Owin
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

		public IRequestServerInfo Create()
		{
			// Path and name are resolved independently, so the order of these calls doesn't affect
			// the result.
			string serverPath = GetServerPath();
			string serverName = GetServerName();
			return new UnifiedServerInfo("owin", serverPath, serverName);
		}

		private string GetServerName()
		{
			var serverName = _config.GetStringValue("server.name");

			// A null and an empty setting are both treated as unset.
			if (serverName != null && !string.IsNullOrEmpty(serverName))
			{
				return serverName;
			}

			return _environmentWrap.MachineName;
		}

		private string GetServerPath()
		{
			var serverPath = _config.GetStringValue("server.path");

			if (serverPath != null && !string.IsNullOrEmpty(serverPath))
			{
				return serverPath;
			}

			// The detected path comes from IServerPathFactory; in ServerPathFactory it is computed
			// once and cached.
			return _serverPathFactory.GetServerPath();
		}
	}
}
