/*
 * Builds the server supplemental data reported for an IIS-hosted application. Create fills one new
 * ServerSupplementalData in order: container name and version from the server type and the IIS
 * registry key, then runtime version, OS bitness, OS name and version, and processor details from
 * environment variables. The two private helpers only write into the object that Create owns and
 * returns.
 */
using System;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.Wrappers;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra
{
    public static class IISContainerServerSupplementalData
    {
        public static ServerSupplementalData Create(IRequestServerInfo serverInfo, IEnvironment environment, IRegistry registry)
        {
            var serverData = new ServerSupplementalData();

            // Only the server type "iis-express", or "iis" followed by digits, sets a container;
            // any other type leaves ContainerName and ContainerVersion unset.
            SetContainerVersion(serverData, serverInfo.ServerType, registry);

            serverData.DotNetVersion = environment.Version.ToString();
            // Reports the operating system's bitness, so a 32-bit process on 64-bit Windows still
            // reads "x64".
            serverData.CPUArchitecture = System.Environment.Is64BitOperatingSystem ? "x64" : "x86";
            SetOperatingSystemInfo(serverData, environment, registry);
            serverData.CustomProperties["host.numcores"] = environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // Both keys share the one NUMBER_OF_PROCESSORS value; no separate physical core count
            // is read.
            serverData.CustomProperties["host.numlogicalprocessors"] =
                serverData.CustomProperties["host.numcores"];
            serverData.CustomProperties["processor"] = environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverData;
        }

        private static void SetContainerVersion(ServerSupplementalData serverData, string serverType, IRegistry registry)
        {
            if (serverType == "iis-express")
            {
                serverData.ContainerName = "iis-express";
                return;
            }

            if (Regex.IsMatch(serverType, @"^iis[\d]+$"))
            {
                serverData.ContainerName = "iis";

                string value = registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\InetStp",
                    "VersionString",
                    null)?.ToString();

                // Strips the prefix, so "Version 10.0" becomes "10.0"; a missing registry value
                // leaves ContainerVersion null.
                serverData.ContainerVersion = value?.Replace("Version ", string.Empty);
            }
        }

        private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IEnvironment environment, IRegistry registry)
        {
            string productName = null;
            try
            {
                productName = registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    "ProductName",
                    null)?.ToString();
            }
            catch (Exception e)
            {
                Logging.LogWarning("Could not get operating system version from the registry: " + e, Array.Empty<object>());
            }

            // Falls back to the environment's version string when the registry read threw or found
            // no ProductName.
            serverData.OSName = productName ?? environment.OsVersion.VersionString;
            serverData.CustomProperties["os.version"] = environment.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environment.OsVersion.ServicePack;
        }
    }
}
