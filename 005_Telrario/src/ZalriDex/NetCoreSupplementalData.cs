/*
 * Builds the supplemental server data for a .NET Core host from the runtime version, the
 * environment wrapper's version and OS details, and two processor environment variables.
 */
using System;
using DalteNo.Wrappers;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages.ServerSupplementalData;

namespace ZalriDex
{
    public class NetCoreSupplementalData
    {
        /// <summary>
        /// A null .NET Core version becomes an empty string, and CPUArchitecture reflects whether
        /// the operating system, not the process, is 64-bit.
        /// </summary>
        public static ServerSupplementalData Create(IRequestServerInfo serverInfo, IEnvironment environment)
        {
            var serverData = new ServerSupplementalData
            {
                ContainerName = "dotnet-core",
                ContainerVersion = RuntimeUtil.GetNetCoreVersion() ?? string.Empty,
                DotNetVersion = environment.Version.ToString(),
                CPUArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86",
            };

            SetOperatingSystemInfo(serverData, environment);

            // The chained assignment gives the logical-processor and core entries the same
            // NUMBER_OF_PROCESSORS value.
            serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"] = environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            serverData.CustomProperties["processor"] = environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverData;
        }

        /// <summary>
        /// Takes the OS name from the version string, and stores the numeric version and service
        /// pack as custom properties.
        /// </summary>
        private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IEnvironment environment)
        {
            serverData.OSName = environment.OsVersion.VersionString;

            serverData.CustomProperties["os.version"] = environment.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environment.OsVersion.ServicePack;
        }
    }
}
