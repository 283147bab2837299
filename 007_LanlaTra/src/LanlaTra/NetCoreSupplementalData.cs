/*
 * Builds the server supplemental data for a .NET Core host from the runtime description,
 * runtimeUtil's Core version and environment variables. Create sets the fixed container fields
 * first, then OS bitness, OS details through SetOperatingSystemInfo, and processor values, and
 * returns the new object.
 */
using System.Runtime.InteropServices;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra
{
    public class NetCoreSupplementalData
    {
        public static ServerSupplementalData Create(IEnvironment environment, IRuntimeUtil runtimeUtil)
        {
            var serverData = new ServerSupplementalData
            {
                ContainerName = "dotnet-core",
                ContainerVersion = runtimeUtil.NetCoreVersion ?? string.Empty,
                DotNetVersion = RuntimeInformation.FrameworkDescription,
            };
            serverData.CPUArchitecture = System.Environment.Is64BitOperatingSystem ? "x64" : "x86";
            SetOperatingSystemInfo(serverData, environment);
            // The chained assignment stores the same NUMBER_OF_PROCESSORS value under both keys.
            serverData.CustomProperties["host.numlogicalprocessors"] = serverData.CustomProperties["host.numcores"] =
                environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS") ?? null;
            serverData.CustomProperties["processor"] = environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverData;
        }

        private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IEnvironment environment)
        {
            // The OS name comes from the runtime description, with no registry lookup as in the
            // IIS variant.
            serverData.OSName = RuntimeInformation.OSDescription;
            serverData.CustomProperties["os.version"] = environment.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environment.OsVersion.ServicePack;
        }
    }
}
