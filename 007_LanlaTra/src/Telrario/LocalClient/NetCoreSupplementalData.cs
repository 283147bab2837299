/*
 * Collects runtime and operating-system details about the current .NET host into a
 * ServerSupplementalData object. Create first fills the fixed fields, then SetOperatingSystemInfo
 * adds the OS name and version, and finally the processor count and framework version go into
 * CustomProperties.
 */
using DalteNo.Configurations;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using System.Runtime.InteropServices;
using NetEnvironment = System.Environment;

namespace Telrario.LocalClient
{
    public class NetCoreSupplementalData
    {
        public static ServerSupplementalData Create(
            IRequestServerInfo serverInfo,
            IEnvironment environment,
            IRuntimeUtil runtimeUtil)
        {
            // CPUArchitecture reflects whether the operating system is 64-bit, not the current
            // process, and a null NetCoreVersion becomes an empty string.
            var nativeServerData = new ServerSupplementalData
            {
                DotNetVersion = RuntimeInformation.FrameworkDescription,
                ContainerVersion = runtimeUtil.NetCoreVersion ?? string.Empty,
                CPUArchitecture = NetEnvironment.Is64BitOperatingSystem ? NetCoreConstants.Servers.SERVER_64_bit : NetCoreConstants.Servers.SERVER_32_bit,
                ContainerName = "NetCore"
            };

            SetOperatingSystemInfo(nativeServerData, environment);
            // The chained assignment stores the same NUMBER_OF_PROCESSORS value under both the
            // processors key and the cores key, and an unset variable is stored as null.
            nativeServerData.CustomProperties[NetCoreConstants.Servers.SERVER_CPU_PROCESSORS] = nativeServerData.CustomProperties[NetCoreConstants.Servers.SERVER_CPU_CORES] = environment.GetEnvironmentVariable(NetCoreConstants.AppService.NUMBER_OF_PROCESSORS) ?? null;
            nativeServerData.CustomProperties[NetCoreConstants.Servers.RUNTIME_FRAMEWORK_VERSION] = environment.GetEnvironmentVariable("RuntimeFrameworkVersion");

            return nativeServerData;
        }

        private static void SetOperatingSystemInfo(ServerSupplementalData serverData, IEnvironment environment)
        {
            serverData.OSName = RuntimeInformation.OSDescription;
            // Version and service pack come from the injected environment, while OSName comes from
            // RuntimeInformation.
            serverData.CustomProperties[NetCoreConstants.Servers.SERVER_OS_MAIN_VERSION] = environment.OsVersion.Version.ToString();
            serverData.CustomProperties[NetCoreConstants.Servers.SERVER_OS_SERVICEPACK] = environment.OsVersion.ServicePack;
        }
    }
}
