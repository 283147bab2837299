using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
using System;
using System.Text.RegularExpressions;

namespace LanlaTra
{
    /// <summary>
    /// Builds the descriptive host data reported for a server running under IIS.
    /// </summary>
    public static class IISContainerServerSupplementalData
    {
        /// <summary>
        /// Create the server's supplemental container data.
        /// </summary>
        /// <param name="serverInfo">Container information</param>
        /// <param name="environment">Environment the server is running in</param>
        /// <param name="registry">Registry to look up any registry values in using the given path</param>
        /// <returns>The supplemental data</returns>
        public static ServerSupplementalData Create(IRequestServerInfo serverInfo, IEnvironment environment, IRegistry registry) {
            ServerSupplementalData serverData = new ServerSupplementalData();

            // The server type must be exactly "iis-express" or match "iis" followed by digits. Any
            // other value, such as "unknown", leaves the container name and version unset. A null
            // type makes Regex.IsMatch throw.
            SetContainerVersion(serverData, serverInfo.ServerType, registry);
            serverData.DotNetVersion = environment.Version.ToString();
            SetOperatingSystemInfo(serverData, environment, registry);

            // CPU architecture, obtained from the environment -- Not used in requestinfo and shouldn't have been, but could be used in quality controls
            serverData.CPUArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86";

            // CPU info -- More reliable than using Sys.Environment.ProcessorCount
            serverData.CustomProperties["host.numcores"] = environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // Both keys hold the value of NUMBER_OF_PROCESSORS, or null if that variable is unset.
            serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"];
            serverData.CustomProperties["processor"] = environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverData;
        }

        /// <summary>
        /// Get the server's "version", such as IIS7 or IIS-Express.  This is frequently used builtin and custom QE code.
        /// </summary>
        /// <param name="serverData">ServerSupplementalData to store information</param>
        /// <param name="serverType">Server Type</param>
        /// <param name="registry">To look for info within the reg</param>
        private static void SetContainerVersion(ServerSupplementalData serverData, string serverType, IRegistry registry)
        {
            if (serverType == "iis-express") {
                serverData.ContainerName = "iis-express";
                return;
            }

            var isIis = Regex.IsMatch(serverType, @"^iis[\d]+$");
            if (!isIis)
            {
                return;
            }

            serverData.ContainerName = "iis";
            // This lookup is not wrapped in a try block, unlike the IIS version lookup in
            // IISContainerServerInfo, so a registry error propagates to Create.
            var versionString = registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "VersionString", null);

            var version = (versionString == null)
                ? null
                : versionString.ToString();
            serverData.ContainerVersion = (version != null)
                ? version.Replace("Version ", string.Empty)
                : null;
        }

        /// <summary>
        /// Get the operating system information from the environment / registry and populate our supplemental data with it
        /// </summary>
        /// <param name="serverData">ServerSupplementalData to store information</param>
        /// <param name="environment">The environment we are on</param>
        /// <param name="registry">Registry to look up any registry values in using the given path</param>
        private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IEnvironment environment, IRegistry registry)
        {
            var osName = (string)null;
            try
            {
                var productName =
                    registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                        "ProductName", null);
                // A null registry value, or a registry failure caught below, leaves osName null,
                // which selects the environment fallback.
                osName = (productName == null) ? null : productName.ToString();
            }
            catch (Exception e)
            {
                Logging.LogWarning("Could not get operating system version from the registry: " + e);
            }

            // Prefers the registry product name and otherwise uses the environment's version
            // string. The version and service pack are always taken from the environment.
            serverData.OSName = osName ?? environment.OsVersion.VersionString;
            serverData.CustomProperties["os.version"] = environment.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environment.OsVersion.ServicePack;
        }
    }
}
