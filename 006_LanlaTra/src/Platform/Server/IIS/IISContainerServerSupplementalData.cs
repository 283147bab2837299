/*
 * Builds supplemental server data for an IIS-hosted process from the server type, the environment
 * and the Windows registry. Container name and version depend on the server type string made by
 * the server info factory. The OS name prefers the registry product name over the runtime version
 * string. Processor details come from environment variables.
 */
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Platform.Server.IIS
{
    public static class IISContainerServerSupplementalData
    {
        public static ServerSupplementalData Create(IRequestServerInfo serverInfo, IEnvironmentWrap environmentWrap, IRegistryWrap registryWrap)
        {
            var serverData = new ServerSupplementalData();

            // Server / Container and .NET version
            SetContainerVersion(serverData, serverInfo.ServerType, registryWrap);
            serverData.DotNetVersion = environmentWrap.Version.ToString();
            // Reports the bitness of the operating system, not of the process, and reads it from
            // the real Environment rather than from the wrapper.
            serverData.CPUArchitecture = System.Environment.Is64BitOperatingSystem ? "x64" : "x86";

            SetOperatingSystemInfo(serverData, environmentWrap, registryWrap);

            // Custom properties
            serverData.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // Logical processors mirror the core count, and both come from NUMBER_OF_PROCESSORS.
            serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"];
            serverData.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverData;
        }

        private static void SetContainerVersion(ServerSupplementalData serverData, string serverType, IRegistryWrap registryWrap)
        {
            // Only "iis-express" and types such as "iis10" set a container. Any other type, such
            // as "unknown", leaves ContainerName and ContainerVersion unset.
            if (serverType == "iis-express")
            {
                serverData.ContainerName = "iis-express";
            }
            else if (Regex.IsMatch(serverType, @"^iis[\d]+$"))
            {
                serverData.ContainerName = "iis";
                // Example: a VersionString of "Version 10.0" becomes ContainerVersion "10.0", and
                // a missing value leaves it null. Registry errors here are not caught, so they
                // leave Create.
                var versionString = registryWrap.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "VersionString", null)?.ToString();
                serverData.ContainerVersion = versionString?.Replace("Version ", string.Empty);
            }
        }

        private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IEnvironmentWrap environmentWrap, IRegistryWrap registryWrap)
        {
            string productName = null;

            try
            {
                // ProductName contains the version string from the registry.  Ex == "Windows 10 Enterprise Evaluation"
                productName = registryWrap.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null)?.ToString();
            }
            catch (System.Exception ex)
            {
                Common.Logs.Logging.GlobalLogger.Warn(ex, "Could not get operating system version from the registry.");
            }

            // When the registry read fails or returns null, the runtime OS version string is used
            // instead.
            serverData.OSName = productName ?? environmentWrap.OsVersion.VersionString;
            serverData.CustomProperties["os.version"] = environmentWrap.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environmentWrap.OsVersion.ServicePack;
        }
    }
}
