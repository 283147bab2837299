/*
 * Builds supplemental server data for a .NET Core host. The container version comes from
 * IRuntimeUtil, the framework and OS descriptions come from RuntimeInformation, and processor
 * details come from environment variables.
 */
using System;
using System.Runtime.InteropServices;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra.Platform.Server.NetCore
{
    public class NetCoreSupplementalData
    {
        public static ServerSupplementalData Create(IEnvironmentWrap environmentWrap, IRuntimeUtil runtimeUtil)
        {
            var serverData = new ServerSupplementalData();

            // Server / Container and .NET Core version
            serverData.ContainerName = "dotnet-core";
            // A null runtime version is reported as an empty string.
            serverData.ContainerVersion = runtimeUtil.NetCoreVersion ?? string.Empty;  // eg, "2.0.6"
            serverData.DotNetVersion = RuntimeInformation.FrameworkDescription;

            // This is the operating system bitness, not the process bitness.
            serverData.CPUArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86";

            SetOperatingSystemInfo(serverData, environmentWrap);

            // Custom properties
            serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            serverData.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverData;
        }

        private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IEnvironmentWrap environmentWrap)
        {
            // The OS name comes from RuntimeInformation, while the version and service pack come
            // from the wrapper, so a substituted wrapper affects only the latter two.
            serverData.OSName = RuntimeInformation.OSDescription;
            serverData.CustomProperties["os.version"] = environmentWrap.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environmentWrap.OsVersion.ServicePack;
        }
    }
}
