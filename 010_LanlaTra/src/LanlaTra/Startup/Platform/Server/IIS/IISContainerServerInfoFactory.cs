/*
 * Builds the server identity (type, path and name) for an application hosted by IIS or IIS
 * Express, and wraps the three values in a UnifiedServerInfo. The path comes from a caller
 * override, else the "server.path" setting, else the detected process path. The type comes from
 * the executable name plus the IIS major version read from the registry. The name comes from
 * "server.name", else the machine name. The path and the type both read the same
 * IServerPathFactory, so they describe the same running executable.
 */
namespace LanlaTra.Startup.Platform.Server.IIS
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using DalteNo.Configurations;
    using DalteNo.Logs;
    using DalteNo.Wrappers;
    using NLog;
    using Telrario.TeamServer.Interfaces;

    /// <summary>
    /// Factory for creating IRequestServerInfo specifically for IIS container
    /// Used to instantiate server info objects that make use of information parsed out of owin context header
    /// </summary>
    public class IISContainerServerInfoFactory : IServerInfoFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("IISContainerServerInfoFactory");

        private readonly IServerPathFactory _serverPathFactory;
        private readonly IRegistryWrap _registryWrap;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IConfiguration _config;

        /// <summary>
        /// Initializes a new instance of the <see cref="IISContainerServerInfoFactory"/> class.
        /// </summary>
        public IISContainerServerInfoFactory(IServerPathFactory serverPathFactory, IRegistryWrap registryWrap, IEnvironmentWrap environmentWrap, IConfiguration config)
        {
            _serverPathFactory = serverPathFactory;
            _registryWrap = registryWrap;
            _environmentWrap = environmentWrap;
            _config = config;
        }

        /// <inheritdoc />
        public IRequestServerInfo Create() => Create(null);

        /// <summary>
        /// Helper method for creating a IISContainerServerInfoFactory with known ("optionally overridden") server path
        /// </summary>
        /// <param name="serverPath">optionally populated server path to substitute with</param>
        /// <returns>Initialized IRequestServerInfo</returns>
        public IRequestServerInfo Create(string serverPath)
        {
            // Only null means "no override". An empty string is not null, so it is passed through
            // unchanged as the server path.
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
            var serverNameConfig = _config.GetStringValue("server.name");
            if (serverNameConfig != null && !string.IsNullOrEmpty(serverNameConfig))
            {
                return serverNameConfig;
            }

            return this._environmentWrap.MachineName;
        }

        private string DetermineServerTypeFromExePath()
        {
            // The type is chosen from the detected process path, never from the override or the
            // configured server.path, so changing either of those does not change the reported
            // type.
            var serverPath = _serverPathFactory.GetServerPath();
            var serverType = "unknown";

            // This match is case-sensitive, unlike the ordinal ignore-case test in GetServerPath.
            // A path ending in "W3WP.EXE" therefore gets type "unknown", while its path is still
            // rewritten.
            if (serverPath.EndsWith("iisexpress.exe"))
            {
                return "iis-express";
            }
            else if (serverPath.EndsWith("w3wp.exe"))
            {
                int version;
                try
                {
                    // The registry default "7" covers a missing value. A value that cannot be
                    // converted throws, and the handler below also settles on 7.
                    version = Convert.ToInt32(_registryWrap.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "MajorVersion", "7"));
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Could not get IIS version from registry.  Using default value 7.");
                    version = 7;
                }

                // A zero or negative version maps to 7. For example, MajorVersion 10 gives "iis10"
                // and 0 gives "iis7".
                return "iis" + (version > 0 ? version : 7);
            }
            else
            {
                return serverType;
            }
        }

        private string GetServerPath()
        {
            var serverPathConfig = _config.GetStringValue("server.path");
            if (serverPathConfig != null && !string.IsNullOrEmpty(serverPathConfig))
            {
                return serverPathConfig;
            }

            string path = _serverPathFactory.GetServerPath();
            // Any path ending in w3wp.exe, in any directory or letter case, is replaced by <System
            // folder>\inetsrv\w3wp.exe.
            if (path.EndsWith("w3wp.exe", StringComparison.OrdinalIgnoreCase))
            {
                path = Path.Combine(_environmentWrap.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "w3wp.exe");
            }

            return path;
        }
    }
}
