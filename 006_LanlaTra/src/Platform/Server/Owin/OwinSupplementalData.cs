/*
 * Fills a ServerSupplementalData snapshot for OWIN hosts from the environment wrapper, the process
 * bitness and the OS description from RuntimeInformation.
 */
using System.Runtime.InteropServices;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra.Platform.Server.Owin
{
    public class OwinSupplementalData
    {
        public static ServerSupplementalData Create(IEnvironmentWrap environmentWrap, IRuntimeUtil runtimeUtil)
        {
            // ContainerVersion and DotNetVersion both come from environmentWrap.Version and become
            // empty strings when it is null. The architecture reads "x64" for a 64-bit process and
            // "x86" otherwise. The logical-processor and core entries are both filled from
            // NUMBER_OF_PROCESSORS.
            var supplementalData = new ServerSupplementalData
            {
                ContainerName = "owin",
                ContainerVersion = environmentWrap.Version?.ToString() ?? string.Empty,
                DotNetVersion = environmentWrap.Version?.ToString() ?? string.Empty,
                CPUArchitecture = runtimeUtil.X64BitProcess ? "x64" : "x86",
                OSName = RuntimeInformation.OSDescription,
                CustomProperties =
                {
                    ["os.version"] = environmentWrap.OsVersion.Version.ToString(),
                    ["os.servicepack"] = environmentWrap.OsVersion.ServicePack,
                    ["host.numlogicalprocessors"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS"),
                    ["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS"),
                    ["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")
                }
            };
            return supplementalData;
        }
    }
}
