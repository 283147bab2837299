/*
 * Builds the server description for an IIS host from three values. The server type comes from the
 * detected process executable. The path comes from configuration or is forced to a w3wp.exe
 * location. The name comes from configuration or the machine name. The type always uses
 * IServerPathFactory's detected path, even when server.path is configured.
 */
using System;
using System.IO;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
using LanlaTra.Startup.Platform.Server;

namespace LanlaTra.Startup.Platform.Server.IIS
{
	public class IISContainerServerInfoFactory : IServerInfoFactory
	{
		private readonly IServerPathFactory _serverPathFactory;
		private readonly IRegistryWrap _registryWrap;
		private readonly IEnvironmentWrap _environmentWrap;
		private readonly IConfiguration _config;

		public IISContainerServerInfoFactory(IServerPathFactory serverPathFactory, IRegistryWrap registryWrap, IEnvironmentWrap environmentWrap, IConfiguration config)
		{
			_serverPathFactory = serverPathFactory;
			_registryWrap = registryWrap;
			_environmentWrap = environmentWrap;
			_config = config;
		}

		public IRequestServerInfo Create()
		{
			return Create(null);
		}

		/// <summary>
		/// Only null triggers GetServerPath; an explicitly passed empty string is kept.
		/// </summary>
		public IRequestServerInfo Create(string serverPath)
		{
			if (serverPath == null)
			{
				serverPath = GetServerPath();
			}

			var serverType = DetermineServerTypeFromExePath();
			var serverName = DetermineServerName();

			return new UnifiedServerInfo(serverType, serverPath, serverName);
		}

		private string DetermineServerName()
		{
			var serverName = _config.GetStringValue("server.name");

			if (serverName != null && !string.IsNullOrEmpty(serverName))
			{
				return serverName;
			}

			return _environmentWrap.MachineName;
		}

		/// <summary>
		/// iisexpress.exe maps to iis-express, and w3wp.exe maps to iis plus the registry major
		/// version; anything else stays unknown. A MajorVersion of 10 gives iis10. A missing value
		/// defaults to "7", a non-numeric one throws and is caught as 7, and 0 or a negative number
		/// is replaced by 7.
		/// </summary>
		private string DetermineServerTypeFromExePath()
		{
			var serverPath = _serverPathFactory.GetServerPath();

			var serverType = "unknown";

			if (serverPath.EndsWith("iisexpress.exe"))
			{
				serverType = "iis-express";
			}
			else if (serverPath.EndsWith("w3wp.exe"))
			{
				var majorVersion = 0;
				try
				{
					majorVersion = System.Convert.ToInt32(_registryWrap.GetValue($"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\InetStp", "MajorVersion", "7"));
				}
				catch (Exception e)
				{
					Logger.Warn(e, "Could not get IIS version from registry.  Using default value 7.");
					majorVersion = 7;
				}
				serverType = $"iis{(majorVersion > 0 ? majorVersion : 7)}";
			}
			return serverType;
		}

		private string GetServerPath()
		{
			var serverPath = _config.GetStringValue("server.path");

			if (serverPath != null && !string.IsNullOrEmpty(serverPath))
			{
				return serverPath;
			}

			serverPath = _serverPathFactory.GetServerPath();

			// A detected path that doesn't end in w3wp.exe (case-insensitive) is replaced by
			// System\inetsrv\w3wp.exe, without checking that the file exists.
			if (!serverPath.EndsWith("w3wp.exe", StringComparison.OrdinalIgnoreCase))
			{
				serverPath = Path.Combine(_environmentWrap.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "w3wp.exe");
			}
			return serverPath;
		}

		private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("IISContainerServerInfoFactory");
	}
}
