/*
 * Produces OWIN server info tagged "owin". Its path and name are each taken from configuration
 * when set, and otherwise from the server-path factory and the machine name.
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

		public IRequestServerInfo Create()
		{
			var serverPath = GetServerPath();
			var serverName = GetServerName();

			return new UnifiedServerInfo("owin", serverPath, serverName);
		}

		/// <summary>
		/// A null or empty server.name falls back to the machine name reported by the environment
		/// wrapper.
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
		/// A null or empty server.path defers to the injected server-path factory.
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
