/*
 * Builds the supplemental data for an IIS host from the server type carried in serverInfo, the
 * environment wrapper and the registry. Container fields are set only for "iis-express" or for
 * types matching "iis" plus digits. Any other type, such as "unknown", leaves them untouched. The
 * OS name prefers the registry ProductName and falls back to OsVersion.VersionString, and the OS
 * version and service pack always come from the wrapper.
 */
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
using NLog;
using System;
using System.Text.RegularExpressions;
namespace LanlaTra.Platform.Server.IIS
{
    /// <summary>
    /// Provides supplemental data to Team Server about Telrario.Iis
    /// </summary>
    public static class IISContainerServerSupplementalData
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(IISContainerServerSupplementalData));

        /// <summary>
        /// Creates a server data object with supplemental information.
        /// </summary>
        public static ServerSupplementalData Create(IRequestServerInfo serverInfo, IEnvironmentWrap environmentWrap, IRegistryWrap registryWrap)
        {
            var serverData = new ServerSupplementalData();
            var serverType = serverInfo.ServerType;

            SetContainerVersion(serverData, serverType, registryWrap);
            serverData.DotNetVersion = environmentWrap.Version.ToString();
            // The architecture follows the OS bitness, not the bitness of the current process.
            serverData.CPUArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            SetOperatingSystemInfo(serverData, environmentWrap, registryWrap);
            serverData.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // The same NUMBER_OF_PROCESSORS value is reused as the logical-processor count.
            serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"];
            serverData.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverData;
        }

        private static void SetContainerVersion(ServerSupplementalData serverData, string serverType, IRegistryWrap registryWrap)
        {
            if (serverType == "iis-express")
            {
                serverData.ContainerName = serverType;
                return;
            }
            // "iis10" matches and continues; "unknown" or "iis" alone return with ContainerName
            // unset.
            if (!Regex.IsMatch(serverType, @"^iis[\d]+$"))
            {
                return;
            }

            serverData.ContainerName = "iis";

            var versionStringPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp";
            // This read is not inside a try, unlike the ProductName read, so an exception here
            // reaches the caller of Create. A missing value gives null, and the ?. chain keeps
            // ContainerVersion null.
            var versionString = registryWrap.GetValue(versionStringPath, "VersionString", null)?.ToString();

            // Strips the prefix, e.g. "Version 10.0" becomes "10.0".
            serverData.ContainerVersion = versionString?.Replace("Version ", string.Empty);
        }

        private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IEnvironmentWrap environmentWrap, IRegistryWrap registryWrap)
        {
            const string baseKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            string productName = null;
            // A registry failure is logged and productName stays null, so the wrapper's
            // VersionString is used instead.
            try
            {
                var productNameValue = registryWrap.GetValue(baseKey, "ProductName", null);
                productName = productNameValue == null ? null : productNameValue.ToString();
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Could not get operating system version from the registry.");
            }
            serverData.OSName = productName ?? environmentWrap.OsVersion.VersionString;

            serverData.CustomProperties["os.version"] = environmentWrap.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environmentWrap.OsVersion.ServicePack;
        }
    }
}
