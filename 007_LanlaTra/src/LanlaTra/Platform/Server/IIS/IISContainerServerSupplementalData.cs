using System;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;
using NLog;

namespace LanlaTra.Platform.Server.IIS
{
    /// <summary>
    /// Contains functions related to gathering Agent server supplemental data, such as
    /// a .NET Framework version number, container name, container version,
    /// operating system name, operating system version, and service pack number.
    /// </summary>
    public static class IISContainerServerSupplementalData
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("IISContainerServerSupplementalData");

        #region Public Methods

        /// <summary>
        /// Builds supplemental data for IIS hosts. serverInfo.ServerType must use the strings
        /// produced by IISContainerServerInfoFactory ("iis-express" or "iis&lt;N&gt;") to get a
        /// container name.
        /// </summary>
        public static ServerSupplementalData Create(IRequestServerInfo serverInfo, IEnvironmentWrap environmentWrap, IRegistryWrap registryWrap)
        {
            var serverData = new ServerSupplementalData();

            SetContainerVersion(serverData, serverInfo.ServerType, registryWrap);
            serverData.DotNetVersion = environmentWrap.Version.ToString();
            serverData.CPUArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            SetOperatingSystemInfo(serverData, environmentWrap, registryWrap);

            // The value can be null when the variable is absent. Logical processors mirror the
            // core count.
            serverData.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"];
            serverData.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            return serverData;
        }

        #endregion Public methods

        #region Private Methods

        /// <summary>
        /// Sets the server version in the owasp data model.
        /// </summary>
        /// <param name="serverData">The owasp model for storing the server data</param>
        /// <param name="serverType">The application server type (e.g. IIS, IIS Express)</param>
        private static void SetContainerVersion( ServerSupplementalData serverData, string serverType, IRegistryWrap registryWrap)
        {
            // No registry lookup is done for IIS Express, so ContainerVersion stays unset.
            if (serverType == "iis-express")
            {
                serverData.ContainerName = "iis-express";
                return;
            }

            // Search registry for version
            if (!Regex.IsMatch(serverType, @"^iis[\d]+$"))
            {
                // If somehow this isn't an IIS server, abort
                return;
            }

            serverData.ContainerName = "iis";

            // This registry read is not wrapped in try/catch, unlike the other registry lookups,
            // so a failure here propagates to Create.
            var rawServerVersion = registryWrap.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "VersionString", null);
            string serverVersion = (rawServerVersion != null) ? rawServerVersion.ToString() : null;
            // Strips the prefix, for example "Version 10.0" becomes "10.0". A missing value leaves
            // the version null.
            serverData.ContainerVersion = (serverVersion != null) ? serverVersion.Replace("Version ", string.Empty) : null;
        }

        /// <summary>
        /// Sets the server data's operating system name, architecture, version and service pack
        /// </summary>
        /// <param name="serverData">The model we are using to store this system data</param>
        /// <param name="environmentWrap">The system we are gathering the data from</param>
        private static void SetOperatingSystemInfo(
            ServerSupplementalData serverData, IEnvironmentWrap environmentWrap, IRegistryWrap registryWrap
        )
        {
            // Stays null if the registry read fails or the value is missing, which triggers the
            // fallback below.
            string operatingSystem = null;
            try
            {
                // Query registry to determine operating system
                var registryOS = registryWrap.GetValue(  @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null);
                operatingSystem = (registryOS != null) ? registryOS.ToString() : null;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not get operating system version from the registry.");
            }
            // Prefers the registry product name and falls back to the environment's OS version
            // string.
            serverData.OSName = operatingSystem ?? environmentWrap.OsVersion.VersionString;
            serverData.CustomProperties["os.version"] = environmentWrap.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environmentWrap.OsVersion.ServicePack;
        }
        #endregion
    }
}
