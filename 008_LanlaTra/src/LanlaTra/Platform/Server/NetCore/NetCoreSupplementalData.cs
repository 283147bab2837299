/*
 * Fills a ServerSupplementalData for .NET Core hosts. It uses RuntimeInformation for the framework
 * and OS descriptions and the wrappers for the runtime version, the OS version and the processor
 * environment variables.
 */
using System;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using System.Runtime.InteropServices;

namespace LanlaTra.Platform.Server.NetCore
{
    /// <summary>
    /// Provides supplemental data to Team Server about Telrario.Core
    /// </summary>
    public class NetCoreSupplementalData
    {
        /// <summary>
        /// Creates a server data object with supplemental information.
        /// </summary>
        public static ServerSupplementalData Create(IEnvironmentWrap environmentWrap, IRuntimeUtil runtimeUtil)
        {
            var serverData = new ServerSupplementalData();
            serverData.ContainerName = "dotnet-core";
            // A null NetCoreVersion is reported as an empty string rather than null.
            serverData.ContainerVersion = runtimeUtil.NetCoreVersion ?? string.Empty;
            // Unlike the Azure and IIS builders, the .NET version here is the runtime's framework
            // description, not environmentWrap.Version.
            serverData.DotNetVersion = RuntimeInformation.FrameworkDescription;
            serverData.CPUArchitecture = Environment.Is64BitOperatingSystem ? "x64" : "x86";

            SetOperatingSystemInfo(serverData, environmentWrap);

            var numProcessors = environmentWrap.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // Processor keys are added only when the variable exists, so where
            // NUMBER_OF_PROCESSORS or PROCESSOR_IDENTIFIER is unset the keys are absent rather
            // than null. Both processor-count keys share one value.
            if (numProcessors != null)
            {
                serverData.CustomProperties["host.numlogicalprocessors"] = numProcessors;
                serverData.CustomProperties["host.numcores"] = numProcessors;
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
            // The OS name comes from the runtime description, while the version and service pack
            // still come from the wrapper.
            serverData.OSName = RuntimeInformation.OSDescription;
            serverData.CustomProperties["os.version"] = environmentWrap.OsVersion.Version.ToString();
            serverData.CustomProperties["os.servicepack"] = environmentWrap.OsVersion.ServicePack;
        }
    }
}
