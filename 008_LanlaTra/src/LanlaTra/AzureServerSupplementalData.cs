using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using System;

namespace LanlaTra
{
    /// <summary>
    /// Builds the descriptive host data reported for an Azure App Service server.
    /// </summary>
    public static class AzureServerSupplementalData
    {
        /// <summary>
        /// Create the server's supplemental container data.
        /// </summary>
        /// <param name="environment">Environment the server is running in</param>
        /// <returns>The supplemental data</returns>
        public static ServerSupplementalData Create(IEnvironment environment) {
            ServerSupplementalData serverData = new ServerSupplementalData();

            //Populate the data
            serverData.OSName = GetOsName(environment);

            //Who is hosting our app... Azure
            serverData.ContainerName = "Azure App Service";

            //Get the current .Net version from the environment
            serverData.DotNetVersion = environment.Version.ToString();

            // CPU info -- More reliable than using Sys.Environment.ProcessorCount
            serverData.CustomProperties["host.numcores"] = environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // Both keys hold the value of NUMBER_OF_PROCESSORS, which is null if that variable is
            // unset.
            serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"]; //legacy property duplicated for now
            serverData.CustomProperties["processor"] = environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverData;
        }

        /// <summary>
        /// Get the operating system information from the environment and build our own string
        /// to send via assess
        /// </summary>
        /// <param name="environment"></param>
        /// <returns></returns>
        private static string GetOsName(IEnvironment environment)
        {
            string osName;

            // basic OS identification
            switch (environment.OsVersion.Platform)
            {
                // Any platform other than Unix or MacOSX, including the Win32 variants, is
                // reported as Windows.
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

            // OS version
            var version = environment.OsVersion.Version.ToString();
            // Version.ToString() on a non-null Version always returns text, so in practice the
            // version is always appended.
            if (!string.IsNullOrEmpty(version))
            {
                osName = $"{osName} {version}";
            }

            // Architecture - indicates whether the OS itself is 32 or 64 bit
            var arch = (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
            osName = $"{osName} [{arch}]";

            // Azure
            var daPlan = environment.GetEnvironmentVariable("WEBSITE_SKU"); // App Service Plan (shared, basic, standard, premium)
            var daComputeMode = environment.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE"); // Hosting mode (dedicated VMs, shared VMs)
            // Plan and compute mode are appended only when both variables are set.
            if (!string.IsNullOrEmpty(daPlan) && !string.IsNullOrEmpty(daComputeMode))
            {
                // When both values are equal, one is shown. For example "Free"/"Shared" gives "...
                // - Free - Shared VM(s)", while "Shared"/"Shared" gives "... - Shared".
                osName = (daPlan == daComputeMode)
                    ? $"{osName} - {daPlan}"
                    : $"{osName} - {daPlan} - {daComputeMode} VM(s)";
            }

            return osName;
        }
    }
}
