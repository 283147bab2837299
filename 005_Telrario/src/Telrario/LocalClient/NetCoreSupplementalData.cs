/*
 * Assembles the supplemental host description sent alongside server info for a .NET Core process.
 * Create fills a new ServerSupplementalData from RuntimeInformation, System.Environment and the
 * injected environment and runtime wrappers. It then returns that object without storing it.
 */
using System.Runtime.InteropServices;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace Telrario.LocalClient
{
    public class NetCoreSupplementalData
    {
        public static ServerSupplementalData Create(
            IRequestServerInfo serverInfo,
            IEnvironment environment,
            IRuntimeUtil runtimeUtil)
        {
            var serverData = new ServerSupplementalData();

            serverData.ContainerName = "dotnet-core";
            // A null .NET Core version is recorded as an empty string.
            serverData.ContainerVersion = runtimeUtil.NetCoreVersion ?? string.Empty;
            serverData.DotNetVersion = RuntimeInformation.FrameworkDescription;
            // The architecture follows the operating system's bitness, not the current process's,
            // so a 32-bit process on a 64-bit OS still reports "x64".
            serverData.CPUArchitecture = System.Environment.Is64BitOperatingSystem ? "x64" : "x86";

            SetOperatingSystemInfo(serverData, environment);

            // If NUMBER_OF_PROCESSORS is unset, this value is null and both processor-count
            // properties receive null.
            string numProcs = environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");

            // add it twice as a dotnet-ism
            serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"] = numProcs;

#pragma warning disable S1075 // URIs should not be hardcoded
            serverData.CustomProperties["processor"] = environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
#pragma warning restore S1075

            return serverData;
        }

        private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IEnvironment environment)
        {
            serverData.OSName = RuntimeInformation.OSDescription;
            // The version goes through the environment wrapper, while OSName comes from
            // RuntimeInformation.
            serverData.CustomProperties["os.version"] = environment.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environment.OsVersion.ServicePack;
        }
    }
}
