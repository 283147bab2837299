#nullable enable
using System;
using System.IO;
using System.Linq;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
using Microsoft.Win32;
using NLog;

namespace LanlaTra.Platform.Server.IIS
{
    /// <summary>
    /// Factory for creating a IRequestServerInfo object based
    /// </summary>
    public class IISContainerServerInfoFactory : IServerInfoFactory
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("IISContainerServerInfoFactory");

        private readonly IServerPathFactory _serverPathFactory;
        private readonly IRegistryWrap _registryWrap;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IConfiguration _config;

        public IISContainerServerInfoFactory(
            IServerPathFactory serverPathFactory,
            IRegistryWrap registryWrap,
            IEnvironmentWrap environmentWrap,
            IConfiguration config
        )
        {
            _serverPathFactory = serverPathFactory;
            _registryWrap = registryWrap;
            _environmentWrap = environmentWrap;
            _config = config;
        }

        #region Public Methods

        /// <summary>
        /// Equivalent to Create(null): the server path is resolved from configuration or the
        /// process.
        /// </summary>
        public IRequestServerInfo Create()
        {
            return Create(null);
        }

        public IRequestServerInfo Create(string? serverPath)
        {
            // A caller-supplied path is used as is and skips the configuration and w3wp fallback
            // below.
            if (serverPath == null)
            {
                serverPath = GetServerPath();
            }

            // The type always comes from the actual process path, even when the reported path was
            // overridden.
            var serverType = DetermineServerTypeFromExePath();
            var serverName = DetermineServerName();
            return new UnifiedServerInfo(serverType, serverPath, serverName);
        }

        #endregion Public Methods

        #region Private Methods

        private string DetermineServerName()
        {
            // If server name is set in the config, report that (most specific)
            var customServerName = _config.GetStringValue("server.name");
            // The null check is already covered by IsNullOrEmpty. Empty values fall through to the
            // machine name.
            if ((customServerName != null) && string.IsNullOrEmpty(customServerName) == false)
            {
                return customServerName;
            }

            // If all else fails, set it to the name of the computer the container is running on (most generic)
            return _environmentWrap.MachineName;
        }
        /// <summary>
        /// Determine what kind of IIS server we're observing from executable name
        /// </summary>
        /// <returns>
        /// The server type. Options for IIS are:<br />
        /// iis-express, iis
        /// </returns>
        private string DetermineServerTypeFromExePath()
        {
            // Determine type from full path
            string fullPath = _serverPathFactory.GetServerPath();
            // Any process other than IIS Express or the IIS worker reports "unknown".
            string serverType = "unknown";
            var exeName = fullPath;
            // This EndsWith is case-sensitive, unlike the OrdinalIgnoreCase check in
            // GetServerPath, so "W3WP.EXE" gives "unknown" here.
            if (exeName.EndsWith("iisexpress.exe"))
            {
                return "iis-express";
            }
            else if (exeName.EndsWith("w3wp.exe"))
            {
                // Attempt to get the major version number from the Windows Registry
                int majorVersion;
                try
                {
                    // A missing registry value yields the "7" default. A value that is not numeric
                    // throws and is handled below.
                    majorVersion = Convert.ToInt32(_registryWrap.GetValue(
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp",
                        "MajorVersion",
                        "7")
                    );
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Could not get IIS version from registry.  Using default value 7.");
                    majorVersion = 7;
                }

                // A zero or negative major version also falls back to 7. For example, MajorVersion
                // 10 gives "iis10".
                return "iis" + (majorVersion > 0 ? majorVersion : 7);
            }
            else
            {
                return serverType;
            }
        }

        /// <summary>
        /// Gets the configured or default server path.
        /// </summary>
        private string GetServerPath()
        {
            var serverPath = _config.GetStringValue("server.path");

            // An empty configured path counts as unset.
            if (!string.IsNullOrEmpty(serverPath))
            {
                return serverPath;
            }

            var processName = _serverPathFactory.GetServerPath();

            // If the process is not the IIS worker process (e.g. IIS Express), use the default IIS worker process path
            if (!processName.EndsWith("w3wp.exe", StringComparison.OrdinalIgnoreCase))
            {
                // Any non-w3wp process is reported under the standard worker path, for example
                // "C:\Windows\system32\inetsrv\w3wp.exe", so IIS Express still gets a w3wp path.
                processName = Path.Combine(_environmentWrap.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "w3wp.exe");
            }

            return processName;
        }

        #endregion Private Methods
    }
}
