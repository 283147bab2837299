/*
 * Builds supplemental host data for an IIS-hosted server from the server type, the runtime and the
 * Windows registry. Create fills the container name and version, runtime version, CPU
 * architecture, OS name and version, and processor details. Registry reads go through an IRegistry
 * so they can be replaced, and a failed OS lookup is logged, with the environment's OS string used
 * instead.
 */
using System.Text.RegularExpressions;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.IO;
using DalteNo.Utilities;
using System;

namespace NordaRel.LocalClient {
    public static class IISContainerServerSupplementalData {
        /// <summary>
        /// Create server supplemental info
        /// </summary>
        /// <param name="serverInfo">The IIS container server info</param>
        /// <param name="registry">The registry system used to gather container version info</param>
        /// <returns>The server supplemental data</returns>
        public static ServerSupplementalData Create(IRequestServerInfo serverInfo, IRegistry registry) { 
            ServerSupplementalData data = new ServerSupplementalData();

            // The server type is expected in the form IISContainerServerInfo produces. Any other
            // value, such as "unknown", leaves ContainerName and ContainerVersion unset.
            SetContainerVersion(data, serverInfo.ServerType, registry);
            data.DotNetVersion = Environment.Version.ToString();
            data.CPUArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            SetOperatingSystemInfo(data, registry);

            data.CustomProperties["host.numcores"] = Environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            data.CustomProperties["host.numlogicalprocessors"] = data.CustomProperties["host.numcores"];
            data.CustomProperties["processor"] = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return data;
        }

        private static void SetContainerVersion(ServerSupplementalData serverData, string serverType, IRegistry registry) {
            if (serverType == "iis-express") {
                serverData.ContainerName = "iis-express";
            }
            else if (Regex.IsMatch(serverType, @"^iis[\d]+$")) {
                serverData.ContainerName = "iis";
                object regValue = registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp", "VersionString", null);
                string regValueString = regValue?.ToString();
                // Example: a registry string "Version 10.0" becomes "10.0"; a missing value leaves
                // the version null.
                serverData.ContainerVersion = regValueString?.Replace("Version ", string.Empty);
            }
        }

        private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IRegistry registry) {
            string productName = null;
            try {
                object regValue = registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", null);
                productName = regValue?.ToString();
            }
            catch (Exception e) {
                Logging.LogWarning($"Could not get operating system version from the registry: {e}");
            }
            // When the ProductName read fails or returns null, the runtime's OS version string
            // takes its place.
            serverData.OSName = productName ?? Environment.OSVersion.VersionString;
            serverData.CustomProperties["os.version"] = Environment.OSVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = Environment.OSVersion.ServicePack;
        }
    }
}
