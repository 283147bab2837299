/*
 * Builds the supplemental host data sent for an Azure App Service server: the container name,
 * runtime version, an OS description and processor details read from environment variables. Create
 * is static and reads the process environment directly rather than through an IEnvironment.
 */
using System;

using DalteNo.TeamServerMessages;

namespace NordaRel.LocalClient {
    public static class AzureServerSupplementalData {
        public static ServerSupplementalData Create() {
            ServerSupplementalData data = new ServerSupplementalData();

            data.ContainerName = "Azure App Service";
            data.DotNetVersion = Environment.Version.ToString();
            data.OSName = GetOsName();

            data.CustomProperties["host.numcores"] = Environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // The logical processor count is copied from the core count, so both properties hold
            // the same NUMBER_OF_PROCESSORS value, or null if the variable is unset.
            data.CustomProperties["host.numlogicalprocessors"] = data.CustomProperties["host.numcores"];
            data.CustomProperties["processor"] = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return data;
        }

        private static string GetOsName() {
            string osName = "";
            // Any platform other than Unix or MacOSX, including all Windows values, is labelled
            // Windows.
            switch (Environment.OSVersion.Platform) {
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

            string version = Environment.OSVersion.Version.ToString();
            if (!string.IsNullOrEmpty(version)) {
                osName += " " + version;
            }

            string architecture = (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
            osName += " [" + architecture + "]";

            var sku = Environment.GetEnvironmentVariable("WEBSITE_SKU");
            var computeMode = Environment.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE");
            // The plan suffix is added only when both variables are set. Equal values appear once,
            // and otherwise sku "X" with mode "Y" appends " - X - Y VM(s)".
            if (!string.IsNullOrEmpty(sku) && !string.IsNullOrEmpty(computeMode)) {
                if (sku == computeMode) {
                    osName += " - " + sku;
                }
                else {
                    osName += " - " + sku + " - " + computeMode + " VM(s)";
                }
            }

            return osName;
        }
    }
}
