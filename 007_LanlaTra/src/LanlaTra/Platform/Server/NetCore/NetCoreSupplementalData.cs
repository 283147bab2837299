/*
 * Builds the supplemental server record for a .NET Core host. Runtime and architecture values come
 * from RuntimeInformation and Environment, while OS version and service pack come from the
 * environment wrapper. Processor details are added to CustomProperties only when the matching
 * environment variables exist. The class holds no state; its only entry point is the static Create
 * method.
 */
#nullable enable
using System;
using System.Runtime.InteropServices;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Wrappers;
using DalteNo.Utilities;

namespace LanlaTra.Platform.Server.NetCore
{
    public class NetCoreSupplementalData
    {
        #region Public Methods

        public static ServerSupplementalData Create(IEnvironmentWrap environmentWrap, IRuntimeUtil runtimeUtil)
        {
            // A null NetCoreVersion is stored as an empty string, so ContainerVersion is never
            // null.
            var serverData = new ServerSupplementalData
            {
                ContainerName = "dotnet-core",
                ContainerVersion = runtimeUtil.NetCoreVersion ?? string.Empty,
                DotNetVersion = RuntimeInformation.FrameworkDescription,
                CPUArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86",
            };

            SetOperatingSystemInfo(serverData, environmentWrap);

            // Properties specific to the host that's running the app
            var hostNumLogicalProcessors = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // The keys are added only when the variable exists, so a missing variable leaves the
            // key absent rather than mapped to null. Both counts get the same value; for example,
            // "8" sets both keys to "8".
            if (hostNumLogicalProcessors != null)
            {
                serverData.CustomProperties["host.numlogicalprocessors"] = hostNumLogicalProcessors;
                serverData.CustomProperties["host.numcores"] = hostNumLogicalProcessors;
            }
            var processor = environmentWrap.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
            if (processor != null)
            {
                serverData.CustomProperties["processor"] = processor;
            }

            return serverData;
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Sets the server data's operating system name, architecture, version and service pack
        /// </summary>
        /// <param name="serverData">The model we are using to store this system data</param>
        /// <param name="environmentWrap">The system we are gathering the data from</param>
        private static void SetOperatingSystemInfo(
            ServerSupplementalData serverData, IEnvironmentWrap environmentWrap
        )
        {
            // The OS name is the runtime's description string, while version and service pack come
            // from the wrapper's OsVersion, so the two sources are not cross-checked.
            serverData.OSName = RuntimeInformation.OSDescription;
            serverData.CustomProperties["os.version"] = environmentWrap.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environmentWrap.OsVersion.ServicePack;
        }

        #endregion
    }
}
