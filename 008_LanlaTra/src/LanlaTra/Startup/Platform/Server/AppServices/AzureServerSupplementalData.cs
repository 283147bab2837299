/*
 * Builds the supplemental server record sent for Azure App Service. It sets a fixed container
 * name, the runtime version, and an OS description composed from the platform, version,
 * architecture and site SKU settings. It also copies processor details from environment variables.
 */
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using System;

namespace LanlaTra.Startup.Platform.Server.AppServices
{
    public static class AzureServerSupplementalData
    {
        public static ServerSupplementalData Create(IEnvironmentWrap environmentWrap, IRuntimeUtil runtimeUtil)
        {
            var serverData = new ServerSupplementalData();

            serverData.ContainerName = "Azure App Service";
            serverData.DotNetVersion = environmentWrap.Version.ToString();
            serverData.OSName = GetOsName(environmentWrap, runtimeUtil);
            serverData.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // The logical processor count reuses the same NUMBER_OF_PROCESSORS string; no separate
            // value is read.
            serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"];
            serverData.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverData;
        }

        private static string GetOsName(IEnvironmentWrap environmentWrap, IRuntimeUtil runtimeUtil)
        {
            string siteMode = null, websiteSku = null;

            // Every platform other than Unix or MacOSX, Win32NT included, gets the Windows label.
            var osName = environmentWrap.OsVersion.Platform switch
            {
                PlatformID.Unix => "Azure Unix",
                PlatformID.MacOSX => "Azure Mac OS X",
                _ => "Azure Windows",
            };

            var osVersion = environmentWrap.OsVersion.Version.ToString();

            if (!string.IsNullOrEmpty(osVersion))
            {
                osName = $"{osName} {osVersion}";
            }

            osName += " [" + runtimeUtil.OsArchitectureString + "]";

            websiteSku = environmentWrap.GetEnvironmentVariable("WEBSITE_SKU");

            siteMode = environmentWrap.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE");

            // Both variables must be non-empty. When they differ, both are appended: SKU
            // "Standard" with mode "Dedicated" gives "... - Standard - Dedicated VM(s)". When they
            // are equal, only the SKU is added.
            if (!string.IsNullOrEmpty(websiteSku) && !string.IsNullOrEmpty(siteMode))
            {
                osName = siteMode switch
                {
                    var sm when sm != websiteSku => $"{osName} - {websiteSku} - {siteMode} VM(s)",
                    _ => $"{osName} - {websiteSku}",
                };
            }

            return osName;
        }
    }
}
