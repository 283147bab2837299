/*
 * Builds the supplemental server record for an Azure App Service host. The container name is
 * fixed, the runtime version comes from the environment wrapper, and GetOsName composes a readable
 * OS label. Processor details are copied from environment variables into CustomProperties. Nothing
 * is cached, so each call reads the environment afresh.
 */
#nullable enable
using System;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Wrappers;

namespace LanlaTra.Platform.Server.AppServices
{
    /// <summary>
    /// Factory for creating a ServerSupplementalData object for Azure App Services
    /// </summary>
    public static class AzureServerSupplementalData
    {
        #region Public Methods

        public static ServerSupplementalData Create(IEnvironmentWrap environmentWrap)
        {
            var serverData = new ServerSupplementalData
            {
                ContainerName = "Azure App Service",
                DotNetVersion = environmentWrap.Version.ToString(),
                OSName = GetOsName(environmentWrap)
            };

            serverData.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // The logical-processor count is not read separately; it reuses whatever value was
            // stored for host.numcores.
            serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"];
            serverData.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            return serverData;
        }

        #endregion Public Methods

        #region Private Methods

        private static string GetOsName(IEnvironmentWrap environmentWrap)
        {
            string osName;
            // Only Unix and MacOSX are told apart. Every other PlatformID, including Win32NT,
            // falls to the default and is labelled as Windows.
            switch (environmentWrap.OsVersion.Platform)
            {
                case PlatformID.Unix:
                    osName = "Azure Unix";
                    break;

                case PlatformID.MacOSX:

                    osName = "Azure Mac OS X";
                    break;

                default:
                    osName = "Azure Windows";
                    break;
            }

            var version = environmentWrap.OsVersion.Version.ToString();
            // The version is appended with a leading space only when it is non-empty, so the label
            // never gets a dangling space.
            osName += string.IsNullOrEmpty(version) ? string.Empty : $" {version}";

            // Bitness comes straight from Environment rather than from the wrapper, so it
            // describes the operating system the process actually runs on.
            var os = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            osName += $" [{os}]";

            string? sku = environmentWrap.GetEnvironmentVariable("WEBSITE_SKU");
            string? compute = environmentWrap.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE");

            // The suffix is added only when both variables are set. For example, with Unix 5.4 on
            // 64-bit, sku "Basic" and compute "Dedicated", the label is "Azure Unix 5.4 [64-bit] -
            // Basic - Dedicated VM(s)". When sku and compute are equal, the value is written once.
            if (string.IsNullOrEmpty(sku) == false && string.IsNullOrEmpty(compute) == false)
            {
                osName += sku == compute ? $" - {sku}" : $" - {sku} - {compute} VM(s)";
            }

            return osName;
        }

        #endregion
    }
}
