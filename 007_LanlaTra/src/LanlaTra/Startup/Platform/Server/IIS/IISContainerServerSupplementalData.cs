using System;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AssessmentMetaData;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Diagnostics;
using LanlaTra.Startup.Platform.Server;
using LanlaTra.Utilities.Logging.MetaData;
using Telrario.TeamServer.Interfaces;
using NLog;

namespace LanlaTra.Startup.Platform.Server.IIS
{
    /// <summary>
    /// Builds supplemental data for a host running under IIS or IIS Express, combining environment
    /// variables, runtime facts and registry values.
    /// </summary>
    public static class IISContainerServerSupplementalData
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("IISContainerServerSupplementalData");

        /// <summary>
        /// Creates the server supplemental data object.
        /// </summary>
        /// <param name="serverInfo">The server info.</param>
        /// <param name="environmentWrap">The environment wrap.</param>
        /// <param name="runtimeUtil">The runtime util.</param>
        /// <param name="registryWrap">The registry wrap.</param>
        public static Common.TeamServerMessages.ServerSupplementalData.ServerSupplementalData Create(
            IRequestServerInfo serverInfo,
            IEnvironmentWrap environmentWrap,
            IRuntimeUtil runtimeUtil,
            IRegistryWrap registryWrap)
        {
            var data = new Common.TeamServerMessages.ServerSupplementalData.ServerSupplementalData();
            data.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            data.DotNetVersion = environmentWrap.Version.ToString();
            data.CPUArchitecture = runtimeUtil.OsArchitectureString;
            SetOperatingSystemInfo(data, environmentWrap, registryWrap);
            data.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // Only one processor count is read, so the logical processor count is reported as the
            // same value as the core count.
            data.CustomProperties["host.numlogicalprocessors"] = data.CustomProperties["host.numcores"];

            // Container Version (IIS or iis-express)

            // The Server Name always ends in an int32 version # except in the express case
            // So if its the express case, we'll just use the entire string
            SetContainerVersion(data, serverInfo.ServerType, registryWrap);
            return data;
        }

        private static void SetContainerVersion(
            Common.TeamServerMessages.ServerSupplementalData.ServerSupplementalData serverData,
            string serverType,
            IRegistryWrap registryWrap)
        {
            // IIS Express carries no registry version, so its name is kept whole and the version
            // is cleared.
            if (serverType == "iis-express")
            {
                serverData.ContainerName = "iis-express";
                serverData.ContainerVersion = null;
                return;
            }

            // Only names of "iis" followed by digits, such as "iis10", get the registry lookup;
            // any other server type leaves the container name and version unset.
            if (Regex.IsMatch(serverType, @"^iis[\d]+$"))
            {
                serverData.ContainerName = "iis";

                // attempt to get the exact version
                var serverVersion = registryWrap.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "VersionString");

                // The format is, ex: "Version 10.0.14393.0"
                string version = serverVersion != null ? serverVersion.ToString() : null;

                // remove the word version if we got something
                serverData.ContainerVersion = version != null ? version.Replace("Version ", string.Empty) : null;
            }
        }

        /// <summary>
        /// Gets the os version information and sets it in the provided object
        /// </summary>
        /// <example>
        /// Microsoft Windows Server 2012 R2 Standard
        /// Service Pack: 0.0
        /// Version: 7.2.9200.0
        /// </example>
        private static void SetOperatingSystemInfo(
            Common.TeamServerMessages.ServerSupplementalData.ServerSupplementalData serverData,
            IEnvironmentWrap environmentWrap,
            IRegistryWrap registryWrap)
        {
            string osName = null;
            // A registry read failure is logged and absorbed so the caller still gets data,
            // falling back to the runtime OS version string below.
            try
            {
                // attempt to get the nice looking os name from the registry
                var productName = registryWrap.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");

                osName = (productName != null) ? productName.ToString() : null;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Could not get operating system version from the registry.");
            }

            // no registry found, fallback to whatever version of the OS we are running on now
            serverData.OSName = osName ?? environmentWrap.OsVersion.VersionString;

            // These two properties always come from the runtime, even when the display name came
            // from the registry.
            serverData.CustomProperties["os.version"] = environmentWrap.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environmentWrap.OsVersion.ServicePack;
        }
    }
}
