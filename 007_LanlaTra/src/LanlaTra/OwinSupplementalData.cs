/*
 * Builds the server supplemental data for an OWIN host in one pass. The initializer fills the
 * container, runtime and OS fields, and host details then come from environment variables.
 */
using System.Runtime.InteropServices;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra
{
    public class OwinSupplementalData
    {
        public static ServerSupplementalData Create(IEnvironment environment, IRuntimeUtil runtimeUtil)
        {
            var serverData = new ServerSupplementalData
            {
                ContainerName = "owin",
                ContainerVersion = environment.Version?.ToString() ?? string.Empty,
                DotNetVersion = environment.Version?.ToString() ?? string.Empty,
                CPUArchitecture = runtimeUtil.X64BitProcess ? "x64" : "x86",
                OSName = RuntimeInformation.OSDescription
            };

            serverData.CustomProperties["os.version"] = environment.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environment.OsVersion.ServicePack;
            serverData.CustomProperties["host.numlogicalprocessors"] = environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            serverData.CustomProperties["host.numcores"] = environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            serverData.CustomProperties["processor"] = environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverData;
        }
    }
}
