/*
 * Fills a ServerSupplementalData for Azure App Service hosts. The container name is fixed, and the
 * runtime version, processor count and processor identifier are read through the environment
 * wrapper. GetOsName composes one descriptive OS string from the platform, the OS version, the OS
 * bitness and two App Service environment variables.
 */
using DalteNo.Platform;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Wrappers;
using System;
namespace LanlaTra.Platform.Server.AppServices
{
    /// <summary>
    /// Provides supplemental data to Team Server about LanlaTra.Platform.Server.AppServices
    /// </summary>
    public static class AzureServerSupplementalData
    {
        /// <summary>
        /// Creates a server data object with supplemental information.
        /// </summary>
        public static ServerSupplementalData Create(IEnvironmentWrap environmentWrap)
        {
            ServerSupplementalData serverData = new ServerSupplementalData();
            serverData.ContainerName = "Azure App Service";
            serverData.DotNetVersion = environmentWrap.Version.ToString();
            serverData.OSName = GetOsName(environmentWrap);
            // NUMBER_OF_PROCESSORS is a single count, so the next line copies it as the
            // logical-processor count too rather than counting cores separately.
            serverData.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"];
            serverData.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverData;
        }

        private static string GetOsName(IEnvironmentWrap environmentWrap)
        {
            var platform = environmentWrap.OsVersion.Platform;

            // Only Unix and MacOSX are mapped explicitly; every other PlatformID value is labelled
            // Windows.
            var osName = platform == PlatformID.Unix ? "Azure Unix" : platform == PlatformID.MacOSX ? "Azure Mac OS X" : "Azure Windows";
            var osVersion = environmentWrap.OsVersion.Version.ToString();

            if (!string.IsNullOrEmpty(osVersion))
            {
                osName += " " + osVersion;
            }

            // Bitness comes from Environment directly, not from environmentWrap, so it reflects
            // the OS the process actually runs on.
            var archString = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            osName += " [" + archString + "]";

            var sku = environmentWrap.GetEnvironmentVariable("WEBSITE_SKU");
            var mode = environmentWrap.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE");

            // The SKU suffix is added only when both variables are set; if either is missing, the
            // string ends after the bitness bracket.
            if (string.IsNullOrEmpty(sku) || string.IsNullOrEmpty(mode))
            {
                return osName;
            }

            // Equal values print once, e.g. "Azure Unix 5.4.0 [64-bit] - Dynamic". Different
            // values print both, e.g. "... - Basic - Dedicated VM(s)".
            if (sku == mode)
            {
                osName += " - " + sku;
            }
            else
            {
                osName += " - " + sku + " - " + mode + " VM(s)";
            }

            return osName;
        }
    }
}
