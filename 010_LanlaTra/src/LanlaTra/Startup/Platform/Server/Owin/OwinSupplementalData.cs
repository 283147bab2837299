/*
 * Assembles the ServerSupplementalData reported at registration for OWIN hosts, filling the
 * container fields, OS data and processor details in a single pass.
 */
namespace LanlaTra.Startup.Platform.Server.Owin
{
    using DalteNo.TeamServerMessages.ServerSupplementalData;
    using DalteNo.Utilities;
    using DalteNo.Wrappers;
    using Environment = System.Environment;
    using RuntimeInformation = System.Runtime.InteropServices.RuntimeInformation;

    /// <summary>
    /// Helper class to construct ServerSupplementalData response for Owin server
    /// </summary>
    public class OwinSupplementalData
    {
        /// <summary>
        /// Retrieves server supplemental data used for server registration
        /// </summary>
        public static ServerSupplementalData Create(IEnvironmentWrap environmentWrap, IRuntimeUtil runtimeUtil)
        {
            var serverData = new ServerSupplementalData
            {
                ContainerName = "owin",
                ContainerVersion = environmentWrap.Version?.ToString() ?? string.Empty,
                DotNetVersion = environmentWrap.Version?.ToString() ?? string.Empty,
                CPUArchitecture = runtimeUtil.OsArchitectureString,
                OSName = RuntimeInformation.OSDescription,
            };

            serverData.CustomProperties["os.version"] = environmentWrap.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environmentWrap.OsVersion.ServicePack;
            // Unlike the .NET Core variant, these three keys are always written, so their values
            // are null when the variables are missing.
            serverData.CustomProperties["host.numlogicalprocessors"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            serverData.CustomProperties["host.numcores"] = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            serverData.CustomProperties["processor"] = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

            return serverData;
        }
    }
}
