using System;
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
using NLog;

namespace LanlaTra.Startup.Platform.Server.IIS
{
    /// <summary>
    /// Populates hosting server supplemental data on behlaf of a running instance of IIS/IIS-Express
    /// </summary>
    public static class IISContainerServerSupplementalData
    {
        private static readonly ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("IISContainerServerSupplementalData");

        ///<summary>
        /// Populates an instance of <see cref="ServerSupplementalData"/> with host server specific information.
        /// </summary>
        /// <param name="serverInfo">from netcore</param>
        /// <param name="environmentWrap"> This is for system information data from telrario.dotnet.netcore assembly
        ///   but we will use the win32 wrapper as some values we want are not available.
        /// </param>
        /// <param name="runtimeUtil">compact wrapper over the runtime information</param>
        /// <param name="registryWrap">Methodes to call win32 registry functions</param>
        public static ServerSupplementalData Create(IRequestServerInfo serverInfo,
                                                    IEnvironmentWrap environmentWrap,
                                                    IRuntimeUtil runtimeUtil,
                                                    IRegistryWrap registryWrap)
        {
            // Every field is filled on a best-effort basis; only the OS registry read is guarded,
            // so a throw from any other wrapper or registry call propagates to the caller.
            var serverSupplementalData = new ServerSupplementalData();

            serverSupplementalData.DotNetVersion = environmentWrap.Version.ToString();
            // OS info is set before the container version; both calls only write to serverData, so
            // the order is not load-bearing.
            SetOperatingSystemInfo(serverSupplementalData, environmentWrap, registryWrap);
            SetContainerVersion(serverSupplementalData, serverInfo.ServerType, registryWrap);
            serverSupplementalData.CPUArchitecture = runtimeUtil.OsArchitectureString;
            // The raw environment value is stored as a string and may be null when the variable is
            // absent; it is not parsed or validated.
            serverSupplementalData.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // Cores and logical processors are reported as the same value, since only the one
            // environment variable is read.
            serverSupplementalData.CustomProperties["host.numlogicalprocessors"] = serverSupplementalData.CustomProperties["host.numcores"];
            serverSupplementalData.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverSupplementalData;
        }

        /// <summary>
        ///     Attempts to get some data about the container but this is done through registry keys.
        ///     If this fails all we will get is iis for a default container name, we don't throw exceptions we just
        ///     want whatever data we can.
        /// </summary>
        /// <param name="serverData">The data we are populating </param>
        /// <param name="serverType">IIS,IIS-Express etc</param>
        /// <param name="registryWrap">registry instances</param>
        private static void SetContainerVersion(ServerSupplementalData serverData, string serverType, IRegistryWrap registryWrap)
        {
            // Exact, case-sensitive match. IIS Express gets a container name but no version, as no
            // registry lookup is done for it.
            if (serverType == "iis-express")
            {
                serverData.ContainerName = "iis-express";
                return;
            }

            // Matches "iis" followed by one or more digits, such as "iis10". Any other server type
            // leaves ContainerName and ContainerVersion unset, not "iis".
            if (Regex.IsMatch(serverType, "^iis[\\d]+$"))
            {
                serverData.ContainerName = "iis";
                // This registry read is not wrapped in try/catch, unlike the one in
                // SetOperatingSystemInfo.
                var value = registryWrap.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "VersionString", null);
                var versionString = value?.ToString();
                // Strips the prefix, so "Version 10.0" becomes "10.0". A missing value gives a
                // null version.
                serverData.ContainerVersion = versionString?.Replace("Version ", string.Empty);
            }
        }

        /// <summary>
        ///     Attempts to get some data about the os but this is done through registry keys.
        ///     If this fails we won't throw we just try to se the os version from the root wrappers
        /// </summary>
        /// <param name="serverData">The data we are populating </param>
        /// <param name="environmentWrap">container and os information</param>
        /// <param name="registryWrap">registry instances</param>
        private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IEnvironmentWrap environmentWrap, IRegistryWrap registryWrap)
        {
            string osName=null;
            try
            {
                // ProductName holds the marketing name of Windows, which is richer than the OS
                // version string.
                var value = registryWrap.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null);
                osName = value?.ToString();
            }
            catch(Exception e)
            {
                // Swallowed on purpose so a registry failure never stops supplemental data from
                // being built; the fallback below still applies.
                Logger.Warn(e,"Could not get operating system version from the registry.");
            }
            // A null registry value and a caught exception both fall back to the wrapper's OS
            // version string.
            serverData.OSName = osName ?? environmentWrap.OsVersion.VersionString;
            serverData.CustomProperties["os.version"] = environmentWrap.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environmentWrap.OsVersion.ServicePack;
        }
    }
}
