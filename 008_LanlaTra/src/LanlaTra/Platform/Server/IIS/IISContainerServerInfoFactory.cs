/*
 * Builds the identity of an IIS-hosted server. The type is derived from the executable path plus
 * the IIS major version in the registry. The path comes from configuration or the executable
 * location, and the name comes from configuration or the machine name. Create() passes null so the
 * path is computed. Create(string) lets a caller supply the path, while type and name are always
 * resolved here.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
using NLog;
using System;
using System.IO;
namespace LanlaTra.Platform.Server.IIS
{
    /// <summary>
    /// Implements creating <see cref="IRequestServerInfo"/> from IIS specific credentials
    /// </summary>
    public class IISContainerServerInfoFactory : IServerInfoFactory
    {
        private readonly IServerPathFactory _serverPathFactory;
        private readonly IRegistryWrap _registryWrap;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IConfiguration _config;

        /// <summary>
        /// A single static logger is shared by all instances; it records registry failures.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(IISContainerServerInfoFactory));

        ///<inheritdoc />
        public IISContainerServerInfoFactory(IServerPathFactory serverPathFactory, IRegistryWrap registryWrap, IEnvironmentWrap environmentWrap, IConfiguration config)
        {
            _serverPathFactory = serverPathFactory;
            _registryWrap = registryWrap;
            _environmentWrap = environmentWrap;
            _config = config;
        }

        ///<inheritdoc />
        public IRequestServerInfo Create() => Create(null);

        ///<inheritdoc />
        public IRequestServerInfo Create(string serverPath)
        {
            // Only null triggers the lookup; an empty string passed in is used as the path
            // unchanged.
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
            string name = _config.GetStringValue("server.name");
            if (name != null && !string.IsNullOrEmpty(name))
            {
                return name;
            }

            return _environmentWrap.MachineName;
        }

        /// <summary>
        /// The suffix checks here use the default culture-sensitive, case-sensitive comparison.
        /// GetServerPath compares case-insensitively, so "W3WP.EXE" yields type "unknown" while its
        /// path is still kept.
        /// </summary>
        private string DetermineServerTypeFromExePath()
        {
            var exe = _serverPathFactory.GetServerPath();

            // Returned for any executable other than iisexpress.exe or w3wp.exe.
            const string iis = "unknown";
            if (exe.EndsWith("iisexpress.exe"))
            {
                return "iis-express";
            }
            if (!exe.EndsWith("w3wp.exe"))
            {
                return iis;
            }

            var key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp";
            int iisVersion;
            try
            {
                // The default "7" covers a missing value. A non-numeric value makes
                // Convert.ToInt32 throw, which the catch below turns into 7.
                iisVersion = Convert.ToInt32(_registryWrap.GetValue(key, "MajorVersion", "7"));
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Could not get IIS version from registry.  Using default value 7.");
                iisVersion = 7;
            }

            // Values of zero or below become 7. For example, MajorVersion 10 gives "iis10" and 0
            // gives "iis7".
            return $"iis{(iisVersion <= 0 ? 7 : iisVersion)}";
        }

        private string GetServerPath()
        {
            var configPath = _config.GetStringValue("server.path");
            if (configPath != null && !string.IsNullOrEmpty(configPath))
            {
                return configPath;
            }

            string path = _serverPathFactory.GetServerPath();
            // A non-w3wp executable, such as a self-hosting process, is replaced by the standard
            // worker path, e.g. C:\Windows\System32\inetsrv\w3wp.exe.
            if (!path.EndsWith("w3wp.exe", StringComparison.OrdinalIgnoreCase))
            {
                path = Path.Combine(_environmentWrap.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "w3wp.exe");
            }

            return path;
        }
    }
}
