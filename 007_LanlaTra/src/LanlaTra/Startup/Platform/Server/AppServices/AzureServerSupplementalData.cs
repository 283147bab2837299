/*
 * Builds the supplemental server data reported for an Azure App Service host from environment
 * variables and runtime information. Create sets the fixed container name, the .NET version and
 * the processor details. It then calls GetOsName, which assembles one descriptive OS string from
 * the platform, OS version, architecture and, when present, the Azure SKU and compute-mode
 * variables.
 */
using System;
using DalteNo.TeamServerMessages.AssessmentMetaData;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Startup.Platform.Server;
using LanlaTra.Utilities.Logging.MetaData;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Startup.Platform.Server.AppServices
{
    public static class AzureServerSupplementalData
    {
        public static Common.TeamServerMessages.ServerSupplementalData.ServerSupplementalData Create(
            IEnvironmentWrap environmentWrap,
            IRuntimeUtil runtimeUtil)
        {
            var data = new Common.TeamServerMessages.ServerSupplementalData.ServerSupplementalData();
            data.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            data.DotNetVersion = environmentWrap.Version.ToString();

            data.ContainerName = "Azure App Service";
            data.OSName = GetOsName(environmentWrap, runtimeUtil);

            data.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // Both counts come from NUMBER_OF_PROCESSORS, so the logical-processor entry simply
            // copies the core value.
            data.CustomProperties["host.numlogicalprocessors"] = data.CustomProperties["host.numcores"];
            return data;
        }

        private static string GetOsName(IEnvironmentWrap environmentWrap, IRuntimeUtil runtimeUtil)
        {
            var osName = String.Empty;

            // Unix and MacOSX get their own labels, and every other platform value falls to the
            // Windows label.
            switch (environmentWrap.OsVersion.Platform)
            {
                case PlatformID.Unix:
                    osName = "Azure Unix";
                    break;
                case PlatformID.MacOSX:
                    osName = "Azure Mac OS X";
                    break;
                default:
                    // This covers Platform.Win32NT, Win32S, Win32Windows, WinCE
                    osName = "Azure Windows";
                    break;
            }

            var osVersion = environmentWrap.OsVersion.Version.ToString();
            // The version is appended only when its text is non-empty.
            if (!string.IsNullOrEmpty(osVersion))
            {
                osName = $"{osName} {osVersion}";
            }

            // Architecture is always appended in brackets. For example, Unix with version 5.4 and
            // architecture string A gives "Azure Unix 5.4 [A]".
            osName = $"{osName} [{runtimeUtil.OsArchitectureString}]";

            // Check for the environment variables
            // http://msdn.microsoft.com/en-US/library/azure/dn127185.aspx
            // There are others, but they only are located in the portal. This is data specific to the instance.
            // WEBSITE_SKU for the pricing tier ex: Free, Small, XLarge, Standard, D3Reserved
            // WEBSITE_COMPUTE_MODE  (Shared, Basic, Dedicated, Dynamic)
            var websiteSku = environmentWrap.GetEnvironmentVariable("WEBSITE_SKU");
            var totalInstances = environmentWrap.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE");
            // The suffix is added only when both variables are set. If either is null or empty,
            // the name ends at the architecture bracket.
            if (!string.IsNullOrEmpty(websiteSku) &&
                !string.IsNullOrEmpty(totalInstances))
            {
                // Differing values both appear, so Standard and Dedicated give " - Standard -
                // Dedicated VM(s)". Identical values are shown once.
                if (websiteSku != totalInstances)
                {
                    osName += $" - {websiteSku} - {totalInstances} VM(s)";
                }
                else
                {
                    osName += $" - {websiteSku}";
                }
            }

            return osName;
        }
    }
}
