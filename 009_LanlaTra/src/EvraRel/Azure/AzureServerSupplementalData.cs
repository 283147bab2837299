using System;
using DalteNo.TeamServerMessages;

namespace EvraRel.Azure
{
    public static class AzureServerSupplementalData
    {
        /// <summary>
        /// Builds the host description sent with the server info; values read from environment
        /// variables stay null when a variable is not set.
        /// </summary>
        public static ServerSupplementalData Create()
        {
            var result = new ServerSupplementalData();

            result.ContainerName = "Azure App Service";
            result.DotNetVersion = Environment.Version.ToString();
            result.OSName = GetOsName();

            result.CustomProperties["host.numcores"] = Environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS") ?? null;
            // Logical processors reuse the same NUMBER_OF_PROCESSORS value, because no separate
            // core count is read.
            result.CustomProperties["host.numlogicalprocessors"] = result.CustomProperties["host.numcores"];
            result.CustomProperties["processor"] = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return result;
        }

        /// <summary>
        /// Get OS name of remote app server to tell TS.
        /// Expected OS name to send is: "<Site OS Type> <OS Version> [<Bit Architecture>] - <Service Tier Name> - <# of instances>"
        /// Note: Last part is only added when both values are available
        /// </summary>
        /// <returns>Generic OS Name to identify OS with this sensor</returns>
        private static string GetOsName()
        {
            //<Site OS Type>
            var osName = "";
            // Every platform other than Unix and MacOSX is reported as Windows.
            switch (Environment.OSVersion.Platform)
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

            //<OS Version> is the version of the operating system
            var osVersion = Environment.OSVersion.Version.ToString();
            if (!string.IsNullOrEmpty(osVersion))
                osName += $" {osVersion}";

            //<Bit Architecture> 
            var osBitness = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            // Bitness is always appended, so the name always contains a bracketed part, for
            // example "Azure Windows 10.0.14393.0 [64-bit]".
            osName += $" [{osBitness}]";

            //<Service Tier Name> or "Basic" or "S1"
            var serviceTier = Environment.GetEnvironmentVariable("WEBSITE_SKU");
            var numInstances = Environment.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE");
            // The tier suffix is added only when both variables are set; if only one is set,
            // nothing is appended.
            if (!string.IsNullOrEmpty(serviceTier) && !string.IsNullOrEmpty(numInstances))
            {
                // When both variables hold the same text, it is written once, for example " -
                // Basic" rather than " - Basic - Basic VM(s)".
                if (serviceTier == numInstances)
                    osName += $" - {serviceTier}"; //Service Tier Name
                else
                    osName += $" - {serviceTier} - {numInstances} VM(s)"; //Service Tier Name - # of instances 
            }

            return osName;
        }
    }
}
