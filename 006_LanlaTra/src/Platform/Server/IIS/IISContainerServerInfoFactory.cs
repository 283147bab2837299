/*
 * Builds a UnifiedServerInfo for a process hosted by IIS or IIS Express. The server type comes
 * from the executable path given by the path factory, and for w3wp.exe the IIS major version is
 * read from the registry. Name and path honour the server.name and server.path settings first,
 * then fall back to the machine name and the executable path. When server.path is unset, the path
 * factory is queried twice: once for the type and once for the path.
 */
using System;
using DalteNo.Configurations;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
using Environment = System.Environment;

namespace LanlaTra.Platform.Server.IIS
{
    public class IISContainerServerInfoFactory : IServerInfoFactory
    {
        private readonly IServerPathFactory _serverPathFactory;
        private readonly IRegistryWrap _registryWrap;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IConfiguration _config;

        public IISContainerServerInfoFactory(
            IServerPathFactory serverPathFactory, IRegistryWrap registryWrap, IEnvironmentWrap environmentWrap, IConfiguration config)
        {
            _serverPathFactory = serverPathFactory;
            _registryWrap = registryWrap;
            _environmentWrap = environmentWrap;
            _config = config;
        }

        public IRequestServerInfo Create()
        {
            var serverPath = GetServerPath();

            var serverType = DetermineServerTypeFromExePath();
            var serverName = DetermineServerName();

            return new UnifiedServerInfo(serverType, serverPath, serverName);
        }

        private string DetermineServerName()
        {
            string serverName = _config.GetStringValue("server.name");
            // Unlike the Azure factory, this keeps a configured name even when it equals the
            // machine name.
            if (serverName != null && !string.IsNullOrEmpty(serverName))
            {
                return serverName;
            }
            else
            {
                return _environmentWrap.MachineName;
            }
        }

        private string DetermineServerTypeFromExePath()
        {
            var exePath = _serverPathFactory.GetServerPath();

            var serverType = "unknown";

            // Matching here is case-sensitive, while GetServerPath ignores case. Any executable
            // other than these two gives the type "unknown".
            if (exePath.EndsWith("iisexpress.exe"))
            {
                serverType = "iis-express";
            }
            else if (exePath.EndsWith("w3wp.exe"))
            {
                int iisMajorVersion;
                try
                {
                    // The registry default "7" is used when the value is missing. A value that
                    // cannot be converted throws and is caught below.
                    iisMajorVersion = Convert.ToInt32(_registryWrap.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "MajorVersion", "7"));
                }
                catch (Exception e)
                {
                    DalteNo.Logs.Logging.GlobalLogger.Warn(e, "Could not get IIS version from registry.  Using default value 7.");
                    iisMajorVersion = 7;
                }
                // Example: MajorVersion 10 gives "iis10". A value of zero or below gives "iis7".
                serverType = "iis" + (iisMajorVersion > 0 ? iisMajorVersion : 7);
            }

            return serverType;
        }

        private string GetServerPath()
        {
            string serverPath = _config.GetStringValue("server.path");
            if (serverPath != null && !string.IsNullOrEmpty(serverPath))
            {
                return serverPath;
            }

            string path = _serverPathFactory.GetServerPath();

            // Some hosts provide the relative w3wp.exe to start the web app
            if (path.EndsWith("w3wp.exe", System.StringComparison.OrdinalIgnoreCase))
            {
                // Any path ending in w3wp.exe, relative or not, is replaced with the System folder
                // joined with inetsrv and w3wp.exe.
                path = System.IO.Path.Combine(_environmentWrap.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "w3wp.exe");
            }

            return path;
        }
    }
}
