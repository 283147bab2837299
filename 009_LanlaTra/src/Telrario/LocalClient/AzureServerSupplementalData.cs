using System;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;

namespace Telrario.LocalClient
{
    public static class AzureServerSupplementalData
    {
        /// <summary>
        /// Sets the constant supplemental server data available in Azure. Some keys were normalized between IIS Express and IIS but different between IIS Express and Azure.
        /// </summary>
        /// <returns>A server supplemental data object with some properties set</returns>
        public static ServerSupplementalData Create(IEnvironment environment)
        {
            var serverSupplementalData = new ServerSupplementalData
            {
                // App Service do not have a server name.
                ContainerName = "Azure App Service",
                DotNetVersion = environment.Version.ToString(),
                OSName = GetOsName(environment)
            };
            // The null-coalescing adds nothing; a missing variable stores null under the key.
            serverSupplementalData.CustomProperties["host.numcores"] = environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS") ?? null;
            // Copies the stored value, so both keys hold the same string or both hold null.
            serverSupplementalData.CustomProperties["host.numlogicalprocessors"] = serverSupplementalData.CustomProperties["host.numcores"]; // Same value as host.numcores in App Service
            serverSupplementalData.CustomProperties["processor"] = environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            return serverSupplementalData;
        }

        /// <summary>
        /// Builds the OS name from the platform, version, bitness and the App Service SKU.
        /// </summary>
        /// <param name="environment"></param>
        /// <returns></returns>
        private static string GetOsName(IEnvironment environment)
        {
            // Any platform other than Unix or MacOSX, including Win32NT and the older Windows
            // values, is reported as Windows.
            var text = "";
            switch (environment.OsVersion.Platform)
            {
                case PlatformID.Unix:
                    text = "Azure Unix";
                    break;
                case PlatformID.MacOSX:
                    text = "Azure Mac OS X";
                    break;
                default:
                    text = "Azure Windows";
                    break;
            }
            var text2 = environment.OsVersion.Version.ToString();
            if (!string.IsNullOrEmpty(text2))
                text = text + " " + text2;
            // Bitness comes from the static Environment, not the injected environment, so tests
            // cannot substitute it.
            var text3 = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            text = text + " [" + text3 + "]";
            var environmentVariable = environment.GetEnvironmentVariable("WEBSITE_SKU");
            var environmentVariable2 = environment.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE");
            // The SKU is appended only when both variables are set; for example "Free" and
            // "Shared" give " - Free - Shared VM(s)", while equal values give " - Free" once.
            if (!string.IsNullOrEmpty(environmentVariable) && !string.IsNullOrEmpty(environmentVariable2))
                if (environmentVariable == environmentVariable2)
                    text = text + " - " + environmentVariable;
                else
                    text = text + " - " + environmentVariable + " - " + environmentVariable2 + " VM(s)";
            return text;
        }
    }
}
