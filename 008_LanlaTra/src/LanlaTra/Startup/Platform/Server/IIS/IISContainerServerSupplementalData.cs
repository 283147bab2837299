/*
 * Builds the supplemental server record for an IIS-hosted process. The container name and version
 * come from the server type and, for full IIS, the InetStp registry value. The OS name comes from
 * the registry product name, with the environment's version string as fallback. The runtime
 * version, architecture and processor details come from the environment and runtime wrappers, and
 * all registry reads go through the registry wrapper.
 */
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using System;
using System.Text.RegularExpressions;

namespace LanlaTra.Startup.Platform.Server.IIS
{
    public static class IISContainerServerSupplementalData
    {
        public static ServerSupplementalData Create(
            TeamServer.Interfaces.IRequestServerInfo serverInfo,
            IEnvironmentWrap environmentWrap,
            IRuntimeUtil runtimeUtil,
            IRegistryWrap registryWrap)
        {
            var serverData = new ServerSupplementalData();

            SetContainerVersion(serverData, serverInfo.ServerType, registryWrap);
            serverData.DotNetVersion = environmentWrap.Version.ToString();
            serverData.CPUArchitecture = runtimeUtil.OsArchitectureString;

            SetOperatingSystemInfo(serverData, environmentWrap, registryWrap);

            serverData.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"];
            serverData.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverData;
        }

        private static void SetContainerVersion(ServerSupplementalData serverData, string serverType, IRegistryWrap registryWrap)
        {
            // IIS Express gets its name only; no registry lookup and no version.
            if (serverType == "iis-express")
            {
                serverData.ContainerName = "iis-express";
                return;
            }

            // Matches "iis" followed only by digits, such as "iis10". Any other type leaves both
            // container name and version unset.
            if (Regex.IsMatch(serverType, "^iis[\\d]+$"))
            {
                serverData.ContainerName = "iis";
                // A null registry value stays null through the ?. chain, so the container version
                // is left null.
                var versionString = registryWrap.GetValue(
                    "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\InetStp",
                    "VersionString")?.ToString();
                // Strips the prefix, so "Version 10.0" becomes "10.0".
                serverData.ContainerVersion = versionString?.Replace("Version ", string.Empty);
            }
        }

        private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IEnvironmentWrap environmentWrap, IRegistryWrap registryWrap)
        {
            string buildLabStr = null;

            // A registry failure is logged as a warning rather than thrown, so Create still
            // completes with the fallback name.
            try
            {
                const string NT_KEY = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
                buildLabStr = registryWrap.GetValue(NT_KEY, "ProductName")?.ToString();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not get operating system version from the registry.");
            }

            // When the read failed or returned null, the environment's OS version string is used
            // instead.
            serverData.OSName = buildLabStr ?? environmentWrap.OsVersion.VersionString;

            // Unlike OSName, these properties always come from the environment, whatever the
            // registry returned.
            serverData.CustomProperties["os.version"] = environmentWrap.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environmentWrap.OsVersion.ServicePack;
        }

        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("IISContainerServerSupplementalData");
    }
}
