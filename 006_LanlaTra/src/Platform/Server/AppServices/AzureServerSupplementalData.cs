/*
 * Builds supplemental server data for an Azure App Service host. It holds a fixed container name,
 * the runtime version, an OS description made from the platform, version, bitness and App Service
 * plan variables, and processor details read from environment variables.
 */
using System;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Wrappers;

namespace LanlaTra.Platform.Server.AppServices
{
    public static class AzureServerSupplementalData
    {
        public static ServerSupplementalData Create(IEnvironmentWrap environmentWrap)
        {
            var serverData = new ServerSupplementalData();
            serverData.ContainerName = "Azure App Service";
            serverData.DotNetVersion = environmentWrap.Version.ToString();
            serverData.OSName = GetOsName(environmentWrap);

            serverData.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // The logical processor count is copied from the core count, so both report
            // NUMBER_OF_PROCESSORS.
            serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"];
            serverData.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            return serverData;
        }

        private static string GetOsName(IEnvironmentWrap environmentWrap)
        {
            string osName;
            // Unix and MacOSX get their own labels, and every other platform value is reported as
            // Windows.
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
            // The version is appended only when its text is not empty.
            if (!string.IsNullOrEmpty(version))
            {
                osName += " " + version;
            }

            // Bitness comes from the real Environment, not from the wrapper, so a substituted
            // IEnvironmentWrap does not change this part.
            var appendPath = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            osName += " [" + appendPath + "]";

            // For informational purposes only: Capture the value of the WEBSITE_SKU variable
            // (empty string if not set) and the value of the WEBSITE_COMPUTE_MODE variable
            // (likely Dedicated but possibly Shared or RuntimeReady), and include them
            // (separated by a dash) as part of the operating system controller property.
            var websiteSku = environmentWrap.GetEnvironmentVariable("WEBSITE_SKU");
            var websiteComputeMode = environmentWrap.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE");
            if (!string.IsNullOrEmpty(websiteSku) && !string.IsNullOrEmpty(websiteComputeMode))
            {
                // Equal values are appended once. For example, SKU "Basic" with mode "Dedicated"
                // appends " - Basic - Dedicated VM(s)". If either variable is empty, nothing is
                // appended.
                if (websiteSku == websiteComputeMode)
                {
                    osName += " - " + websiteSku;
                }
                else
                {
                    osName += " - " + websiteSku + " - " + websiteComputeMode + " VM(s)";
                }
            }

            return osName;
        }
    }
}
