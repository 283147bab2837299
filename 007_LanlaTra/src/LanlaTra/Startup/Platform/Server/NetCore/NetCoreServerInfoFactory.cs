/*
 * Describes a .NET Core host and switches to Azure-specific values when the runtime reports an
 * Azure environment. Name, path and type are each resolved on their own. Configuration is tried
 * first where a setting exists, then Azure-specific sources, then locally detected values.
 */
using DalteNo.Configurations;
using DalteNo.Platform;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Startup.Platform.Server;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Startup.Platform.Server.NetCore
{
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

		public IRequestServerInfo Create()
		{
			string serverName = GetServerName();
			string serverPath = GetServerPath();
			string serverType = GetServerType();

			return new UnifiedServerInfo(serverType, serverPath, serverName);
		}

		/// <summary>
		/// Precedence is server.name, then the Azure provider (only when running in Azure), then
		/// the machine name. A null from the provider also falls through to the machine name.
		/// </summary>
		private string GetServerName()
		{
			var serverName = GetCustomServerName();
			if (serverName == null && _runtimeUtil.AzureEnvironment)
			{
				serverName = _azureAppServerNameProvider.GetServerName();
			}

			return serverName ?? _environmentWrap.MachineName;
		}

		/// <summary>
		/// Returns null rather than an empty string, so GetServerName's null checks treat a blank
		/// setting as unset.
		/// </summary>
		private string GetCustomServerName()
		{
			var serverName = _config.GetStringValue("server.name");

			if (!string.IsNullOrEmpty(serverName))
			{
				return serverName;
			}

			return null;
		}

		private string GetServerPath()
		{
			var serverPath = _config.GetStringValue("server.path");

			if (serverPath != null && !string.IsNullOrEmpty(serverPath))
			{
				return serverPath;
			}

			// In Azure a fixed label replaces the process path; elsewhere the detected executable
			// path is used.
			return _runtimeUtil.AzureEnvironment
				? "Azure Web App (.NET Core)"
				: _serverPathFactory.GetServerPath();
		}

		private string GetServerType()
		{
			// The type depends only on the Azure flag, not on any configuration setting.
			return _runtimeUtil.AzureEnvironment
				? "azurepaas"
				: "dotnet-core";
		}
	}
}
