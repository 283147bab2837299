/*
 * Assembles the ServerSupplementalData sent at server registration for .NET Core hosts. Create
 * first fills the fixed fields: container name, runtime versions and CPU architecture.
 * SetOperatingSystemInfo then adds the OS description, version and service pack. Finally the
 * processor-count and processor-identifier properties are added, each only when its environment
 * variable exists.
 */
namespace LanlaTra.Startup.Platform.Server.NetCore
{
    using System;
    using DalteNo.TeamServerMessages.ServerSupplementalData;
    using DalteNo.Utilities;
    using DalteNo.Wrappers;
    using Environment = System.Environment;
    using RuntimeInformation = System.Runtime.InteropServices.RuntimeInformation;

    /// <summary>
    /// Helper class to construct ServerSupplementalData response for Dot Net Core
    /// </summary>
    public class NetCoreSupplementalData
    {
        /// <summary>
        /// Retrieves server supplemental data used for server registration
        /// </summary>
        public static ServerSupplementalData Create(IEnvironmentWrap environmentWrap, IRuntimeUtil runtimeUtil)
        {
            var serverData = new ServerSupplementalData
            {
                ContainerName = "dotnet-core",
                ContainerVersion = runtimeUtil.NetCoreVersion ?? string.Empty,
                DotNetVersion = RuntimeInformation.FrameworkDescription,
                CPUArchitecture = runtimeUtil.OsArchitectureString
            };

            SetOperatingSystemInfo(serverData, environmentWrap);

            string cpuCount = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // If NUMBER_OF_PROCESSORS is absent, both count keys are left out instead of being
            // stored as null. When it is present, the same value fills both the logical-processor
            // count and the core count.
            if (cpuCount != null)
            {
                serverData.CustomProperties["host.numlogicalprocessors"] = cpuCount;
                serverData.CustomProperties["host.numcores"] = cpuCount;
            }

            var processorIdentifier = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            if (processorIdentifier != null)
            {
                serverData.CustomProperties["processor"] = processorIdentifier;
            }

            return serverData;
        }

        private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IEnvironmentWrap environmentWrap)
        {
            serverData.OSName = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            // OsVersion and its Version must be non-null here; otherwise this line throws and the
            // exception propagates out of Create.
            serverData.CustomProperties["os.version"] = environmentWrap.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environmentWrap.OsVersion.ServicePack;
        }
    }
}
